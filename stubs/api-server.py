# Stand-in for the vendor's licence/report backend. Not the real service.
# It refuses every login and never issues a token, so every other call gets 401.
# Usage: python3 api-server.py PORT
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REFUSE = {
    "/auth/login": "本服务为替身，不开放登录",
    "/auth/register": "本服务为替身，不开放注册",
    "/license/heartbeat": "本服务为替身，不提供授权",
}


class Handler(BaseHTTPRequestHandler):
    def answer(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length > 0:
            self.rfile.read(length)
        path = self.path.split("?", 1)[0].rstrip("/")
        msg = next((m for p, m in REFUSE.items() if path.endswith(p)), None)
        if self.command == "POST" and msg:
            code, body = 200, {"ok": False, "msg": msg}
        else:
            code, body = 401, {"ok": False, "msg": "未登录"}
        data = json.dumps(body, ensure_ascii=False, separators=(",", ":")).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)

    do_GET = do_POST = do_PUT = do_DELETE = do_PATCH = do_HEAD = answer

    def log_message(self, *args):
        pass


port = int(sys.argv[1])
server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
print(f"api-server on 127.0.0.1:{port}", flush=True)
server.serve_forever()
