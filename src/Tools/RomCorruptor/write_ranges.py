#!/usr/bin/env python3
"""Address-range report for a corruptor ROM: write_ranges.py ROM MAP OUT.

Reads the segment symbols (_<name>SegmentRomStart/_<name>SegmentRomEnd) from the linker map,
checks that each MIO0 segment of the ROM is a literal block (as literal_mio0.py writes), and lists
the ROM ranges of the asset bytes inside those blocks: changing a byte there changes the asset and
nothing else. Exits non-zero, writing nothing, when the ROM does not match the map.
"""
import re
import struct
import sys


def segments(map_text):
    symbols = {}
    for match in re.finditer(r"0x([0-9a-fA-F]+)\s+_(\w+)SegmentRom(Start|End)\b", map_text):
        symbols.setdefault(match.group(2), {})[match.group(3)] = int(match.group(1), 16)
    return sorted((v["Start"], v["End"], name) for name, v in symbols.items()
                  if "Start" in v and "End" in v and v["End"] > v["Start"])


def main(argv):
    if len(argv) != 4:
        sys.stderr.write("usage: write_ranges.py ROM MAP OUT\n")
        return 1
    with open(argv[1], "rb") as rom_file:
        rom = rom_file.read()
    with open(argv[2], "r", encoding="utf-8", errors="replace") as map_file:
        found = segments(map_file.read())
    lines = ["# ROM ranges of literal MIO0 asset data: name start end size (hex, end exclusive)"]
    for start, end, name in found:
        if end > len(rom):
            sys.stderr.write("segment %s ends past the ROM (0x%X > 0x%X)\n" % (name, end, len(rom)))
            return 1
        if rom[start:start + 4] != b"MIO0":
            continue
        size, compressed, literal = struct.unpack_from(">III", rom, start + 4)
        if compressed != literal or start + literal + size > end:
            sys.stderr.write("segment %s is not a literal MIO0 block\n" % name)
            return 1
        first = start + literal
        lines.append("%s 0x%08X 0x%08X 0x%X" % (name, first, first + size, size))
    if len(lines) == 1:
        sys.stderr.write("no MIO0 segments found in the map and ROM\n")
        return 1
    with open(argv[3], "w", encoding="utf-8", newline="\n") as out:
        out.write("\n".join(lines) + "\n")
    print("%d literal MIO0 ranges written" % (len(lines) - 1))
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv))
