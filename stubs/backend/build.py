"""Stand-in for the backend archive, the recompiler that builds a PS2 boot file into a native
runner. It recompiles nothing: it checks that the boot file is an ELF for 32-bit MIPS and writes
runner.py into the setup directory. The runner stands in for the recompiled game and its
renderer: it prints the boot file it was built from and each setting it was given.

    build.py BOOTFILE SETUPDIRECTORY
"""
import os
import sys

RUNNER = """import sys
print("Runner built from %s")
setting = []
for arg in sys.argv[1:]:
    if arg.startswith("--") and setting:
        print(" ".join(setting))
        setting = []
    setting.append(arg)
if setting:
    print(" ".join(setting))
"""

boot, setup = sys.argv[1:]
with open(boot, "rb") as f:
    header = f.read(20)
# ELF magic, class 1 (32-bit), then e_machine 8 (MIPS) in the file's byte order.
if (len(header) < 20 or header[:4] != b"\x7fELF" or header[4] != 1 or
        int.from_bytes(header[18:20], "little" if header[5] == 1 else "big") != 8):
    sys.exit("%s is not an ELF for 32-bit MIPS." % os.path.basename(boot))
with open(os.path.join(setup, "runner.py"), "w") as f:
    f.write(RUNNER % os.path.basename(boot))
