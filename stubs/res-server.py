# Stand-in for the vendor's asset server (signed manifest + panel files). Not the real service.
# Usage: python3 res-server.py PORT [--version V] [--min-exe M] [--files DIR] [--tamper]
import argparse, base64, hashlib, json, os, subprocess
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
NAMES = ("assistant.html", "inject.js", "probe.js")

ap = argparse.ArgumentParser()
ap.add_argument("port", type=int)
ap.add_argument("--version", default="1.0")
ap.add_argument("--min-exe", default="")
ap.add_argument("--files", default=os.path.join(HERE, "res-server", "files"))
ap.add_argument("--tamper", action="store_true")
args = ap.parse_args()


def read(name):
    with open(os.path.join(args.files, name), "rb") as f:
        return f.read()


# Hash and sign once at start; files edited later no longer match.
hashes = {n: hashlib.sha256(read(n)).hexdigest() for n in NAMES}
canon = "|".join([args.version, args.min_exe] + [hashes[n] for n in NAMES])
key = os.path.join(HERE, "res-server", "res-key.pem")
raw = subprocess.run(["openssl", "dgst", "-sha256", "-sign", key],
                     input=canon.encode("utf-8"), capture_output=True, check=True).stdout
manifest = {"version": args.version + (".1" if args.tamper else ""), "min_exe": args.min_exe}
manifest.update(hashes)
manifest["sig"] = base64.b64encode(raw).decode("ascii")
MANIFEST = json.dumps(manifest, ensure_ascii=False, separators=(",", ":")).encode("utf-8")
TYPES = {".json": "application/json", ".html": "text/html", ".js": "text/javascript"}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        name = self.path.split("?", 1)[0].lstrip("/")
        if name == "manifest.json":
            data = MANIFEST
        elif name in NAMES:
            data = read(name)
        else:
            return self.send_error(404)
        self.send_response(200)
        self.send_header("Content-Type", TYPES[os.path.splitext(name)[1]] + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
print(f"res-server on 127.0.0.1:{args.port}", flush=True)
server.serve_forever()
