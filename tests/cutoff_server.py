#!/usr/bin/env python3
"""Test helper: an update server whose download is cut off partway. Usage: cutoff_server.py FOLDER
It answers ver.php with FOLDER/1/ver.txt; for any other name it announces the whole FOLDER/1/fuyomi.exe
but sends only its first half and closes. Prints its port; logs each request on standard error."""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        version = "ver.php" in self.path
        with open(sys.argv[1] + ("/1/ver.txt" if version else "/1/fuyomi.exe"), "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body if version else body[:len(body) // 2])


server = HTTPServer(("127.0.0.1", 0), Handler)
print(server.server_port, flush=True)
server.serve_forever()
