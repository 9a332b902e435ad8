#!/usr/bin/env python3
"""MIO0 tool for the corruptor ROM build: called by the Makefile as MIO0TOOL ("[-c] IN OUT").

Writes a valid MIO0 block whose every byte is a literal (no back-references), so each byte of the
asset sits at a fixed place in the ROM and can be changed without breaking decompression.
"""
import struct
import sys


def encode(data):
    words = (len(data) + 31) // 32
    layout = bytearray(b"\xff" * (4 * words))
    # The last word only marks the bytes that exist; unused bits are left clear.
    spare = words * 32 - len(data)
    if spare:
        struct.pack_into(">I", layout, 4 * (words - 1), (0xFFFFFFFF << spare) & 0xFFFFFFFF)
    offset = 16 + len(layout)
    # No back-references: the compressed and literal areas start at the same offset.
    block = b"MIO0" + struct.pack(">III", len(data), offset, offset) + bytes(layout) + data
    # Padded to 16 bytes like the blocks the repository's own tool writes.
    return block + b"\0" * (-len(block) % 16)


def main(argv):
    files = [a for a in argv[1:] if not a.startswith("-")]
    if "-d" in argv[1:] or len(files) != 2:
        sys.stderr.write("usage: literal_mio0.py [-c] FILE_IN FILE_OUT\n")
        return 1
    with open(files[0], "rb") as source:
        data = source.read()
    with open(files[1], "wb") as target:
        target.write(encode(data))
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv))
