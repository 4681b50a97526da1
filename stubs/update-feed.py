#!/usr/bin/env python3
"""Stand-in for the update server, which is not rebuilt here.

Writes the release feed that ClientUpdates reads, for one installer file:
  {"version": "0.3.2", "notes": "...", "installer": "CoastalClientSetup.exe", "sha256": "<hex>"}
The feed is written as release.json beside the installer, with the installer named relative to
the feed. Serve that folder with any static HTTP server, for example
  python3 -m http.server 8000 --directory FOLDER
which matches the launcher's default UpdateFeed setting, http://localhost:8000/release.json.
"""
import argparse, hashlib, json, os

parser = argparse.ArgumentParser(description="Write the Coastal Client release feed for an installer.")
parser.add_argument("installer", help="installer file to offer")
parser.add_argument("version", help="release version, e.g. 0.3.2")
parser.add_argument("--notes", default="", help="release notes shown before the download")
args = parser.parse_args()

with open(args.installer, "rb") as file:
    digest = hashlib.sha256(file.read()).hexdigest()
out = os.path.join(os.path.dirname(os.path.abspath(args.installer)), "release.json")
feed = {"version": args.version, "notes": args.notes, "installer": os.path.basename(args.installer), "sha256": digest}
with open(out, "w", encoding="utf-8") as file:
    json.dump(feed, file, indent=2)
print("Wrote", out)
