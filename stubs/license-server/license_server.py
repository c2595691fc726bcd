#!/usr/bin/env python3
"""Stand-in for the licence server, which cannot be had here.

Listens on localhost (port from the first argument, default 8765) and answers every licence
request with a refusal: HTTP 200 and {"ok": false, "message": ...}. It never accepts a key, a demo
launch, a session, a rebind or an e-mail check. Point LicenseServerUrl in settings.json at
http://localhost:PORT to use it.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class RefusingHandler(BaseHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            mode = json.loads(self.rfile.read(length) or b"{}").get("mode", "")
        except ValueError:
            mode = ""
        body = json.dumps({"ok": False, "message": "Сервер лицензий отклонил запрос (" + str(mode) + ")."},
                          ensure_ascii=False).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, fmt, *args):
        sys.stderr.write("license stand-in: " + (fmt % args) + "\n")


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    ThreadingHTTPServer(("localhost", port), RefusingHandler).serve_forever()
