#!/usr/bin/python3
# Stand-in tool for HopSlash's release server (not the real one): builds a release folder for a version, as
# GameUpdater reads it: DIR/downloads/<version>/HopSlash_Setup.exe and DIR/release.json with version, date,
# bytes (the installer's exact size), size (its display text), sha256 (of the installer) and download (the
# path /downloads/<version>/HopSlash_Setup.exe). The installer is a copy of --installer FILE, or else
# --bytes bytes of placeholder text (this machine cannot run a Windows installer).
# Usage: python3 make_release.py VERSION [--dir DIR] [--installer FILE] [--bytes N] [--date YYYY-MM-DD]
import argparse
import datetime
import hashlib
import json
import os
import shutil

parser = argparse.ArgumentParser(description="Build a release folder for the release server stand-in.")
parser.add_argument("version", help="e.g. 0.17.0 (three numbers, as GameUpdater accepts)")
parser.add_argument("--dir", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "site"))
parser.add_argument("--installer", help="file to publish as HopSlash_Setup.exe")
parser.add_argument("--bytes", type=int, default=4096, help="size of the placeholder installer")
parser.add_argument("--date", default=datetime.date.today().isoformat())
args = parser.parse_args()

download = "/downloads/%s/HopSlash_Setup.exe" % args.version
target = os.path.join(args.dir, *download.strip("/").split("/"))
os.makedirs(os.path.dirname(target), exist_ok=True)
if args.installer:
    shutil.copyfile(args.installer, target)
else:
    line = ("HopSlash %s installer placeholder (release server stand-in)\n" % args.version).encode()
    with open(target, "wb") as out:
        out.write((line * (args.bytes // len(line) + 1))[:args.bytes])
with open(target, "rb") as installer:
    data = installer.read()
release = {"note": "Stand-in release of the HopSlash release server (not a real release).",
           "version": args.version, "date": args.date, "bytes": len(data),
           "size": "%.1f MB" % (len(data) / 1000000.0), "sha256": hashlib.sha256(data).hexdigest(),
           "download": download}
with open(os.path.join(args.dir, "release.json"), "w", encoding="utf-8") as out:
    json.dump(release, out, indent=2)
print(json.dumps(release))
