"""Decodes delta.bin, the patch file of a delta package (format in fast_delta.py)."""
import collections
import struct

Patch = collections.namedtuple("Patch", "base target size commands")


def read(path):
    with open(path, "rb") as f:
        data = f.read()
    if data[:4] != b"RF4D":
        raise ValueError("不是差分补丁")
    size, = struct.unpack_from("<Q", data, 68)
    commands, at = [], 76
    while at < len(data):
        kind = data[at:at + 1]
        if kind == b"C":
            commands.append(struct.unpack_from("<QQ", data, at + 1))
            at += 17
        elif kind == b"A":
            length, = struct.unpack_from("<Q", data, at + 1)
            commands.append(data[at + 9:at + 9 + length])
            at += 9 + length
        else:
            raise ValueError("补丁命令无效")
    return Patch(data[4:36].hex(), data[36:68].hex(), size, commands)
