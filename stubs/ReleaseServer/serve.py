#!/usr/bin/python3
# Stand-in for HopSlash's release server (not the real one): serves a release folder (release.json and
# downloads/<version>/HopSlash_Setup.exe, see make_release.py) as plain static files over HTTP on 127.0.0.1.
# Point the game at it with HOPSLASH_UPDATE_ORIGIN=http://127.0.0.1:PORT (the line it prints at start).
# Usage: python3 serve.py [--dir DIR] [--port PORT]   (DIR defaults to site/ beside this script; PORT 0 = any free port)
import argparse
import functools
import http.server
import os

parser = argparse.ArgumentParser(description="Static release server stand-in on 127.0.0.1.")
parser.add_argument("--dir", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "site"))
parser.add_argument("--port", type=int, default=8787)
args = parser.parse_args()
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=args.dir)
with http.server.ThreadingHTTPServer(("127.0.0.1", args.port), handler) as server:
    print("HOPSLASH_UPDATE_ORIGIN=http://127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()
