"""Makes what the server stand-in and a repair need, the same bytes on every run:

    python3 stubs/assets/make_assets.py OUT

- OUT/assets/<sha256>.gz: every download that res/repair.manifest and res/delta.catalog name:
  game files from game/, the delta package of each catalog entry (a zip holding delta.bin, made
  from base/ and game/; format in res/delta.worker.fast_delta.py) and the delta runtime package (a
  zip holding the python.exe stand-in of stubs/python, built here). Stops when a hash differs
  from the one the manifest or catalog names.
- OUT/Update/rf4_25034_win64.7z: the full installer archive, every manifest file, made with 7zr.
  A game folder beside OUT/Update finds it there.
"""
import difflib
import gzip
import hashlib
import io
import json
import os
import shutil
import struct
import subprocess
import sys
import zipfile

here = os.path.dirname(os.path.abspath(__file__))
repo = os.path.dirname(os.path.dirname(here))
res = os.path.join(repo, "RF4Launcher", "res")
out = os.path.abspath(sys.argv[1])
os.makedirs(os.path.join(out, "assets"), exist_ok=True)


def read(*path):
    with open(os.path.join(*path), "rb") as f:
        return f.read()


def asset(data, name, hash, size):
    packed = gzip.compress(data, 9, mtime=0)
    made = hashlib.sha256(packed).hexdigest()
    if made != hash or len(packed) != size:
        sys.exit("%s: made %s (%d bytes), named %s (%d bytes)" % (name, made, len(packed), hash, size))
    with open(os.path.join(out, "assets", made + ".gz"), "wb") as f:
        f.write(packed)


def package(name, data):
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w") as z:
        z.writestr(zipfile.ZipInfo(name, (1980, 1, 1, 0, 0, 0)), data, zipfile.ZIP_DEFLATED)
    return buffer.getvalue()


def delta(base, target):
    patch = b"RF4D" + hashlib.sha256(base).digest() + hashlib.sha256(target).digest() + struct.pack("<Q", len(target))
    for op, i1, i2, j1, j2 in difflib.SequenceMatcher(None, base, target, False).get_opcodes():
        if op == "equal":
            patch += b"C" + struct.pack("<QQ", i1, i2 - i1)
        elif j2 > j1:
            patch += b"A" + struct.pack("<Q", j2 - j1) + target[j1:j2]
    return patch


manifest = json.loads(read(res, "repair.manifest"))
catalog = json.loads(read(res, "delta.catalog"))
for f in manifest["files"]:
    if (f.get("resource") or "").startswith("download:"):
        asset(read(here, "game", f["path"]), f["path"], f["downloadHash"], f["downloadSize"])
for d in catalog["files"]:
    patch = delta(read(here, "base", d["path"]), read(here, "game", d["path"]))
    asset(package("delta.bin", patch), d["path"] + " delta", d["downloadHash"], d["downloadSize"])
subprocess.run(["dotnet", "build", os.path.join(repo, "stubs", "python", "PythonStandIn.csproj"), "-nologo", "-v", "q",
                "-p:OutRoot=" + out + "/"], check=True, stdout=subprocess.DEVNULL)
runtime = catalog["runtime"]
asset(package("python.exe", read(out, "PythonStandIn", "python.exe")), "delta runtime", runtime["downloadHash"], runtime["downloadSize"])

installer = os.path.join(out, "installer")
shutil.rmtree(installer, ignore_errors=True)
for f in manifest["files"]:
    if (f.get("resource") or "download:").startswith("download:"):
        data = read(here, "game", f["path"])
    else:
        data = gzip.decompress(read(res, f["resource"]))
    target = os.path.join(installer, f["path"])
    os.makedirs(os.path.dirname(target), exist_ok=True)
    with open(target, "wb") as o:
        o.write(data)
archive = os.path.join(out, "Update", "rf4_25034_win64.7z")
os.makedirs(os.path.dirname(archive), exist_ok=True)
if os.path.exists(archive):
    os.remove(archive)
subprocess.run(["7zr", "a", "-bso0", "-bsp0", archive, "."], cwd=installer, check=True)
