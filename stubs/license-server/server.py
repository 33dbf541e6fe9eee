#!/usr/bin/env python3
"""Stand-in for RenroNix's licence servers: Dodo Payments' licence-key API
(POST /licenses/activate, /licenses/validate, /licenses/deactivate) and the vendor's
Worker (GET /license, POST /trial). It refuses every call: it knows no key, so no key
activates or validates, and it stores no trial email (the app's local trial still starts).

    python3 stubs/license-server/server.py PORT    # serves http://127.0.0.1:PORT
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ENDPOINTS = {("POST", "/licenses/activate"), ("POST", "/licenses/validate"),
             ("POST", "/licenses/deactivate"), ("GET", "/license"), ("POST", "/trial")}


class Refuse(BaseHTTPRequestHandler):
    def answer(self):
        # Read the request body first (HttpClient sends JSON chunked) so closing never resets it.
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            while n := int(self.rfile.readline().split(b";")[0], 16):
                self.rfile.read(n + 2)
            self.rfile.readline()
        else:
            self.rfile.read(int(self.headers.get("Content-Length") or 0))
        known = (self.command, self.path.split("?")[0]) in ENDPOINTS
        body = json.dumps({"error": "refused" if known else "not found"}).encode()
        self.send_response(403 if known else 404)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST = answer


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Refuse)
    print(f"licence stand-in refusing on http://127.0.0.1:{sys.argv[1]}", flush=True)
    server.serve_forever()
