"""Runs the runner that Run-Windows.ps1 -Mode Prepare built, with the disc and display settings."""
import argparse
import os
import re
import subprocess
import sys

parser = argparse.ArgumentParser(prog="Run-PreparedWindows.py", allow_abbrev=False)
for name in ("-Disc", "-DataDirectory", "-SetupDirectory"):
    parser.add_argument(name, required=True)
for name in ("-Widescreen", "-NoSave", "-Headless", "-Fullscreen"):
    parser.add_argument(name, action="store_true")
for name in ("-FrameLimit", "-RenderScale", "-WindowSize"):
    parser.add_argument(name)
args = parser.parse_args()
if args.RenderScale is not None and args.RenderScale not in ("1", "2", "3", "4"):
    parser.error("-RenderScale takes 1 to 4, not %s" % args.RenderScale)
if args.WindowSize is not None and not re.fullmatch(r"\d+x\d+", args.WindowSize):
    parser.error("-WindowSize takes WIDTHxHEIGHT, not %s" % args.WindowSize)
if args.FrameLimit is not None and not re.fullmatch(r"\d+", args.FrameLimit):
    parser.error("-FrameLimit takes a whole number, not %s" % args.FrameLimit)

runner = os.path.join(args.SetupDirectory, "runner.py")
if not os.path.isfile(runner):
    sys.exit("%s holds no runner: run --prepare with this disc first." % args.SetupDirectory)
command = [sys.executable, "-B", runner, "--disc", args.Disc]
if not args.NoSave:
    saves = os.path.join(args.DataDirectory, "saves")
    os.makedirs(saves, exist_ok=True)
    command += ["--save-dir", saves]
for flag in ("Widescreen", "Headless", "Fullscreen"):
    if getattr(args, flag):
        command.append("--" + flag.lower())
for name, flag in (("FrameLimit", "--frame-limit"), ("RenderScale", "--render-scale"), ("WindowSize", "--window-size")):
    if getattr(args, name) is not None:
        command += [flag, getattr(args, name)]
sys.exit(subprocess.call(command))
