#!/usr/bin/env python3
"""Stand-in for a Dirt Town game server with the BnB mod: answers the launcher's query on TCP.

Request: 5 bytes {1,0,0,0,0x07}. Reply: int32 little-endian length n, the byte 0x08, then n-1
bytes of UTF-8 key=value lines (name, players, max, version, password, release) taken from the
arguments.
"""
import argparse
import socketserver
import struct

ap = argparse.ArgumentParser()
ap.add_argument("--port", type=int, required=True)
ap.add_argument("--name", default="Dirt Town server")
ap.add_argument("--players", type=int, default=0)
ap.add_argument("--max", type=int, default=16)
ap.add_argument("--version", type=int, default=1, help="the wire protocol")
ap.add_argument("--password", action="store_true", help="the server is locked")
ap.add_argument("--release", default="?")
args = ap.parse_args()

TEXT = "".join(f"{k}={v}\n" for k, v in [
    ("name", args.name), ("players", args.players), ("max", args.max),
    ("version", args.version), ("password", int(args.password)), ("release", args.release)]).encode()


class Query(socketserver.BaseRequestHandler):
    def handle(self):
        got = b""
        while len(got) < 5:
            part = self.request.recv(5 - len(got))
            if not part:
                return
            got += part
        if got != bytes([1, 0, 0, 0, 7]):
            return
        self.request.sendall(struct.pack("<i", len(TEXT) + 1) + b"\x08" + TEXT)


socketserver.ThreadingTCPServer.allow_reuse_address = True
with socketserver.ThreadingTCPServer(("127.0.0.1", args.port), Query) as srv:
    srv.serve_forever()
