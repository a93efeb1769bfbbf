#!/usr/bin/env python3
# Stand-in maker, not part of the program. The real game file and the real patch made from it
# can't be had, so this writes, the same on each run, with Python's standard library and the
# `zstd` command:
#   game/Click the Button.pck  a small stand-in game file: header, an RSCC entry (4096-byte blocks,
#                              each its own zstd frame), plain bytes, a GDSC entry (one zstd frame)
#                              and a tail, in the layouts that DecodeRscc and DecodeGdsc read
#   game/Click the Button.exe  a placeholder for the game's executable (FindGame checks it exists)
#   ctb-ar.patch               raw deflate of a patch in the format of LoadPatch and Build, whose
#                              target is the stand-in localized file: both entries stored decoded
#                              and Arabic text added through literal ops
import hashlib, os, struct, subprocess, zlib

here = os.path.dirname(os.path.abspath(__file__))


def zstd(data):
    return subprocess.run(["zstd", "-q", "-19", "-c"], input=data, stdout=subprocess.PIPE, check=True).stdout


# The decoded payloads: a text resource of 10,000 bytes and a script of a few KB.
lines = "".join('[message_%d]\nid = "LEVEL_%d_HINT"\ntext = "Click the button %d times to open door %d."\n\n'
                % (i, i, i * 7 % 50 + 1, i % 9) for i in range(200))
resource = lines.encode()[:10000]
script = "".join("func level_%d():\n\tvar clicks = %d\n\tif clicks > %d:\n\t\tprint(tr(\"LEVEL_%d_HINT\"))\n\treturn clicks\n\n"
                 % (i, i * 3, i % 11, i) for i in range(60)).encode()

header = b"GDPC" + struct.pack("<4I", 2, 4, 2, 0)
blocks = [zstd(resource[i:i + 4096]) for i in range(0, len(resource), 4096)]
rscc = b"RSCC" + struct.pack("<3I", 2, 4096, len(resource)) + b"".join(struct.pack("<I", len(b)) for b in blocks) + b"".join(blocks)
plain = bytes(range(256)) * 2
gdsc = b"GDSC" + struct.pack("<2I", 100, len(script)) + zstd(script)
tail = b"PCK-END\n"
orig = header + rscc + plain + gdsc + tail

# Offsets in the rebuild space: the original file, then the decoded resource, then the script.
rscc_at, plain_at = len(header), len(header) + len(rscc)
gdsc_at, tail_at = plain_at + len(plain), plain_at + len(plain) + len(gdsc)
res_at, scr_at = len(orig), len(orig) + len(resource)
added_text = '\n[message_ar]\nid = "LANGUAGE_AR"\ntext = "العربية: اضغط الزر لتفتح الباب."\n'.encode()
added_script = '\nfunc arabic():\n\treturn "اضغط الزر"\n'.encode()
ops = [("C", 0, len(header)), ("C", res_at, len(resource)), ("L", added_text), ("C", plain_at, len(plain)),
       ("C", scr_at, len(script)), ("L", added_script), ("C", tail_at, len(tail))]
target = header + resource + added_text + plain + script + added_script + tail

sha = lambda b: hashlib.sha256(b).digest()
patch = b"CTBAR1\x01\x00" + sha(orig) + struct.pack("<q", len(orig)) + sha(target) + struct.pack("<q", len(target))
patch += struct.pack("<i", 2)
patch += struct.pack("<q3I", rscc_at, len(rscc), 1, len(resource)) + sha(resource)
patch += struct.pack("<q3I", gdsc_at, len(gdsc), 2, len(script)) + sha(script)
patch += struct.pack("<i", len(ops))
for op in ops:
    patch += b"C" + struct.pack("<qi", op[1], op[2]) if op[0] == "C" else b"L" + struct.pack("<i", len(op[1])) + op[1]
deflate = zlib.compressobj(9, zlib.DEFLATED, -15)

os.makedirs(os.path.join(here, "game"), exist_ok=True)
with open(os.path.join(here, "game", "Click the Button.pck"), "wb") as f:
    f.write(orig)
with open(os.path.join(here, "game", "Click the Button.exe"), "w") as f:
    f.write("Placeholder for the game's executable \"Click the Button.exe\", written by stubs/make-standin.py.\n"
            "It is not a program: the installer only checks that this file exists next to the .pck.\n")
with open(os.path.join(here, "ctb-ar.patch"), "wb") as f:
    f.write(deflate.compress(patch) + deflate.flush())
