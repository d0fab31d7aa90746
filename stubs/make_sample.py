#!/usr/bin/env python3
"""Makes the sample game and release the stand-ins serve, never typed in: every hash is computed.

ROOT/library is a stand-in Steam library: steamapps/appmanifest_5275590.acf ("buildid") and
steamapps/common/Dirt Town with dirttown.exe (the given native stand-in) and a stock data.pack.
ROOT/www/dirttown is the stand-in update server's folder: manifest.json, servers.json,
data.pack.patch (24 header bytes plus the modded tail after pack_cut) and version.dll.
"""
import argparse
import hashlib
import json
import os
import random
import shutil

BUILD = "12345"
RELEASE = "0.9"

ap = argparse.ArgumentParser()
ap.add_argument("root")
ap.add_argument("--exe", required=True, help="the built game stand-in")
ap.add_argument("--server", action="append", default=[], help="NAME=HOST:PORT for servers.json")
ap.add_argument("--launcher", nargs=2, metavar=("FILE", "VERSION"), help="publish a launcher block")
args = ap.parse_args()


def sha(data):
    return hashlib.sha256(data).hexdigest()


def ref(name, data):
    with open(os.path.join(www, name), "wb") as f:
        f.write(data)
    return {"url": name, "sha256": sha(data), "size": len(data)}


game = os.path.join(args.root, "library", "steamapps", "common", "Dirt Town")
www = os.path.join(args.root, "www", "dirttown")
os.makedirs(game, exist_ok=True)
os.makedirs(www, exist_ok=True)
with open(os.path.join(args.root, "library", "steamapps", "appmanifest_5275590.acf"), "w") as f:
    f.write('"AppState"\n{\n\t"appid"\t\t"5275590"\n\t"name"\t\t"Dirt Town"\n\t"buildid"\t\t"%s"\n}\n' % BUILD)
shutil.copy(args.exe, os.path.join(game, "dirttown.exe"))
exe = open(args.exe, "rb").read()

rnd = random.Random(5275590)
body = bytes(rnd.getrandbits(8) for _ in range(200000))
stock_head = b"DTPACK\x01\x00" + b"stock-index-000\x00"
stock_tail = b"".join(b"asset%04d.dds %d\n" % (i, i * 4096) for i in range(300))
mod_head = b"DTPACK\x01\x00" + b"bnb-mod-index-09"
mod_tail = stock_tail + b"".join(b"bnb/machine%02d.mdl %d\n" % (i, i * 777) for i in range(40)) + b"BnB" * 5000
stock = stock_head + body + stock_tail
modded = mod_head + body + mod_tail
cut = len(stock_head) + len(body)
with open(os.path.join(game, "data.pack"), "wb") as f:
    f.write(stock)

manifest = {
    "release": RELEASE, "date": "2026-12-01", "game_build": BUILD,
    "notes": "BnB mod " + RELEASE + " for the sample game\\n- new machines in the quarry\\n- joining servers from the launcher",
    "exe_sha256": sha(exe), "stock_pack_sha256": sha(stock), "stock_pack_size": len(stock),
    "pack_cut": cut, "pack_body_sha256": sha(stock[24:cut]), "modded_pack_sha256": sha(modded),
    "patch": ref("data.pack.patch", mod_head + mod_tail),
    "dll": ref("version.dll", b"MZ BnB mod loader " + RELEASE.encode() + b" (sample)\n" * 100),
    "old_dll_sha256": [sha(b"MZ BnB mod loader 0.8 (sample)\n")],
}
if args.launcher:
    manifest["launcher"] = dict(ref("launcher.exe", open(args.launcher[0], "rb").read()), version=args.launcher[1])
with open(os.path.join(www, "manifest.json"), "w") as f:
    json.dump(manifest, f, indent=1)
with open(os.path.join(www, "servers.json"), "w") as f:
    json.dump([{"name": s.split("=", 1)[0], "address": s.split("=", 1)[1]} for s in args.server], f, indent=1)
