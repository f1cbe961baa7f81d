"""Applies a delta patch: the format of delta.bin in the launcher's delta packages.

A delta package is a zip holding one file, delta.bin. Numbers are unsigned little-endian.

    b"RF4D"                   magic
    32 bytes                  SHA-256 of the base file
    32 bytes                  SHA-256 of the file the patch makes
    8 bytes                   size of that file
    then commands up to the end of delta.bin, each appending to the new file:
    b"C" offset:8 length:8    copy length bytes of the base, starting at offset
    b"A" length:8 bytes       add these length bytes
"""
import hashlib


def sha256(data):
    return hashlib.sha256(data).hexdigest()


def apply(base, patch):
    return b"".join(base[c[0]:c[0] + c[1]] if isinstance(c, tuple) else c for c in patch.commands)
