"""Rebuilds one game file from its base and a delta package, for DeltaRepair.TryPrepare.

    python.exe -B -X utf8 delta_worker.py JOB

JOB is the JSON file TryPrepare writes: baseFile, output, package (the folder holding delta.bin),
work (a scratch folder) and verifyEach (check the base and the new file against the hashes in the
patch). Prints one line per phase and exits non-zero on any mismatch; output is only written once
the new file is complete and checked.
"""
import json
import os
import sys

import bundle_codec
import fast_delta

with open(sys.argv[1], encoding="utf-8") as f:
    job = json.load(f)
print("读取补丁", flush=True)
patch = bundle_codec.read(os.path.join(job["package"], "delta.bin"))
with open(job["baseFile"], "rb") as f:
    base = f.read()
if job["verifyEach"]:
    print("校验基础文件", flush=True)
    if fast_delta.sha256(base) != patch.base:
        sys.exit("基础文件与补丁不符")
print("合成新文件", flush=True)
data = fast_delta.apply(base, patch)
if len(data) != patch.size or (job["verifyEach"] and fast_delta.sha256(data) != patch.target):
    sys.exit("合成结果与补丁不符")
os.makedirs(job["work"], exist_ok=True)
temp = os.path.join(job["work"], "output")
with open(temp, "wb") as f:
    f.write(data)
os.replace(temp, job["output"])
print("写入完成", flush=True)
