#!/usr/bin/env python3
"""Stand-in for the PELDEVIK ATTACK licence service that always refuses.

Every request (POST or GET, any path: login, refresh, logout, release, ...) gets the refusal
{"ok": false, "code": "refused", "message": "..."} and never a lease.
Usage: python3 license_server.py [port]   (default 8765, bound to 127.0.0.1)
Point the program at it with PELDEVIK_LICENSE_URL=http://127.0.0.1:<port>/
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REFUSAL = json.dumps({
    "ok": False,
    "code": "refused",
    "message": "Licence refusée par le serveur de test.",
}, ensure_ascii=False).encode("utf-8")


class Refuse(BaseHTTPRequestHandler):
    def refuse(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length > 0:
            self.rfile.read(min(length, 65536))
        self.send_response(403)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(REFUSAL)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(REFUSAL)

    do_POST = refuse
    do_GET = refuse

    def log_message(self, format, *args):
        sys.stderr.write("%s %s\n" % (self.command, self.path))


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    server = ThreadingHTTPServer(("127.0.0.1", port), Refuse)
    print("Licence server stand-in (always refuses) listening on http://127.0.0.1:%d/" % port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
