#!/usr/bin/env python3
"""Stand-in for the group's server, for trying and testing Pendrive Virtual on this machine.

Usage: server.py DATA [PORT]   (listens on 127.0.0.1 only; PORT 0 or none takes a free one,
and the first line printed is "escuchando en PORT")

DATA/users      "name:password" lines, checked with Basic auth on /dav/ and /web/
DATA/dav/NAME   each user's folder; /dav/ is passed through to Debian's rclone, which serves
                it as WebDAV (one "rclone serve webdav" per user, started on first use)
DATA/files      the components: /api/client lists their SHA-256, /download/NAME sends one
"""
import base64
import hashlib
import html
import http.client
import json
import os
import signal
import socket
import subprocess
import sys
import threading
import time
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DATA = os.path.abspath(sys.argv[1])
HOP = {"connection", "keep-alive", "transfer-encoding", "content-length", "authorization"}
davs = {}  # user -> (port, process) of its rclone serve webdav
lock = threading.Lock()


def users():
    with open(os.path.join(DATA, "users"), encoding="utf-8") as f:
        return dict(line.strip().split(":", 1) for line in f if ":" in line)


def free_port():
    with socket.socket() as s:
        s.bind(("127.0.0.1", 0))
        return s.getsockname()[1]


def dav_port(user):
    with lock:
        if user not in davs:
            folder = os.path.join(DATA, "dav", user)
            os.makedirs(folder, exist_ok=True)
            port = free_port()
            proc = subprocess.Popen(["rclone", "serve", "webdav", folder, "--addr", "127.0.0.1:%d" % port,
                                     "--baseurl", "/dav"], stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
            for _ in range(100):
                try:
                    socket.create_connection(("127.0.0.1", port), 0.1).close()
                    break
                except OSError:
                    time.sleep(0.1)
            davs[user] = (port, proc)
        return davs[user][0]


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def __getattr__(self, name):  # do_GET, do_PROPFIND, do_MOVE...: every method goes to route
        if name.startswith("do_"):
            return self.route
        raise AttributeError(name)

    def reply(self, code, body=b"", ctype="text/plain; charset=utf-8", headers=()):
        self.send_response(code)
        for k, v in headers:
            self.send_header(k, v)
        if ctype:
            self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def user(self):
        auth = self.headers.get("Authorization", "")
        try:
            name, password = base64.b64decode(auth[6:]).decode("utf-8").split(":", 1)
            if auth.startswith("Basic ") and users().get(name) == password:
                return name
        except ValueError:
            pass
        self.reply(401, b"Unauthorized", headers=[("WWW-Authenticate", 'Basic realm="Pendrive Virtual"')])

    def route(self):
        path = urllib.parse.unquote(self.path.split("?")[0])
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if path.startswith("/dav/") or path.startswith("/web/"):
            user = self.user()
            if user is None:
                return
            if path.startswith("/dav/"):
                return self.proxy(user, body)
            return self.web(user, path[len("/web/"):])
        files = os.path.join(DATA, "files")
        if path == "/api/client":
            out = {}
            for name in sorted(os.listdir(files)):
                with open(os.path.join(files, name), "rb") as f:
                    out[name] = {"sha256": hashlib.sha256(f.read()).hexdigest()}
            return self.reply(200, json.dumps({"files": out}).encode(), "application/json")
        name = path[len("/download/"):]
        if path.startswith("/download/") and name in os.listdir(files):
            with open(os.path.join(files, name), "rb") as f:
                return self.reply(200, f.read(), "application/octet-stream")
        self.reply(404, b"Not found")

    def proxy(self, user, body):
        # The Host header is kept, so the Destination of a MOVE matches what rclone serves.
        headers = {k: v for k, v in self.headers.items() if k.lower() not in HOP}
        conn = http.client.HTTPConnection("127.0.0.1", dav_port(user), timeout=600)
        conn.request(self.command, self.path, body=body, headers=headers)
        resp = conn.getresponse()
        data = resp.read()
        conn.close()
        self.reply(resp.status, data, None, [(k, v) for k, v in resp.getheaders() if k.lower() not in HOP])

    def web(self, user, rel):
        root = os.path.join(DATA, "dav", user)
        target = os.path.normpath(os.path.join(root, rel))
        if target != root and not target.startswith(root + os.sep):
            return self.reply(404, b"Not found")
        if os.path.isfile(target):
            with open(target, "rb") as f:
                return self.reply(200, f.read(), "application/octet-stream")
        if not os.path.isdir(target):
            return self.reply(404, b"Not found")
        items = "".join('<li><a href="%s">%s</a></li>' % (urllib.parse.quote(n + ("/" if os.path.isdir(os.path.join(target, n)) else "")), html.escape(n))
                        for n in sorted(os.listdir(target)))
        page = "<!doctype html><meta charset=utf-8><title>Pendrive Virtual</title><h1>Pendrive de %s</h1><ul>%s</ul>" % (html.escape(user), items)
        self.reply(200, page.encode("utf-8"), "text/html; charset=utf-8")


def main():
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 0), Handler)
    print("escuchando en %d" % server.server_address[1], flush=True)
    signal.signal(signal.SIGTERM, lambda *a: sys.exit(0))
    try:
        server.serve_forever()
    finally:
        for _, proc in davs.values():
            proc.terminate()


if __name__ == "__main__":
    main()
