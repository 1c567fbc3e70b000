#!/usr/bin/env python3
"""Stand-in for the update server that Program.cs names (http://updates.example/app/f/<channel>/).

Usage: update_server.py FOLDER [PORT]   (prints the port it listens on; 0 or none: a free one)
The launcher reaches it as its HTTP proxy: http_proxy=http://127.0.0.1:PORT.
GET .../app/f/<channel>/ver.php?v=X answers FOLDER/<channel>/ver.txt, whose first line is the
channel's newest version; GET .../app/f/<channel>/<name> sends FOLDER/<channel>/<name>, or 404.
Channels: 1 (URL_100) and b (URL_beta). Each request is logged on standard error.
"""
import os
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlsplit


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        parts = urlsplit(self.path).path.split("/")  # '', app, f, channel, name
        if len(parts) != 5 or parts[1:3] != ["app", "f"] or parts[3] not in ("1", "b"):
            return self.send_error(404)
        name = "ver.txt" if parts[4] == "ver.php" else parts[4]
        path = os.path.join(sys.argv[1], parts[3], name)
        if not os.path.isfile(path):
            return self.send_error(404)
        with open(path, "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = HTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 0), Handler)
print(server.server_port, flush=True)
server.serve_forever()
