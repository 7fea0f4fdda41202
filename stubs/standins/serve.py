#!/usr/bin/env python3
"""STAND-IN launcher: runs, on this machine, the stand-ins of the outside servers that the HardwareLibrary
talks to (none of them can be had here). Each stand-in is a module of this folder that does the work from
its input and keeps its state in memory:

  local  local_processor.py  the local payment server ("Local Server" processor), http on --local-port (9010)
  gift   gift_server.py      the gift card server, https /cip_process_card.cgi
  psl    payment_service.py  the payment service layer, http on port 80
  tsl    tsl_server.py       the TSL transaction reporting server, http on 8811
  vts    vts_server.py       the VTS registration and version server, http on 8812, and https

Usage: python3 stubs/standins/serve.py SERVICE... [--local-port N]
Port 443 is served over TLS with the certificate that stubs/setup-hosts.sh makes (in $CIP_STANDIN_CERTS,
/etc/cip-standins by default). "ready" is printed once every port listens.
"""
import argparse
import importlib
import os
import re
import ssl
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

MODULES = {"local": "local_processor", "gift": "gift_server", "psl": "payment_service",
           "tsl": "tsl_server", "vts": "vts_server"}
HTTPS_PORT = 443


class Request:
    def __init__(self, handler, match):
        parts = urlsplit(handler.path)
        self.method = handler.command
        self.path = parts.path
        self.query = {k: v[-1] for k, v in parse_qs(parts.query).items()}
        self.headers = handler.headers
        length = int(handler.headers.get("Content-Length") or 0)
        self.body = handler.rfile.read(length) if length else b""
        self.match = match

    def text(self):
        return self.body.decode("utf-8", "replace")


def make_handler(routes):
    class Handler(BaseHTTPRequestHandler):
        protocol_version = "HTTP/1.0"

        def handle_any(self):
            path = urlsplit(self.path).path
            for method, pattern, fn in routes:
                m = re.fullmatch(pattern, path)
                if m and method == self.command:
                    status, content_type, body = fn(Request(self, m))
                    break
            else:
                status, content_type, body = 404, "text/plain", "no such resource"
            data = body.encode("utf-8") if isinstance(body, str) else body
            self.send_response(status)
            self.send_header("Content-Type", content_type)
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        do_GET = do_POST = do_PUT = do_DELETE = handle_any

        def log_message(self, fmt, *args):
            sys.stderr.write("%s %s\n" % (self.address_string(), fmt % args))

    return Handler


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("services", nargs="+", choices=sorted(MODULES))
    parser.add_argument("--local-port", type=int, default=9010)
    args = parser.parse_args()

    sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
    by_port = {}
    for name in args.services:
        module = importlib.import_module(MODULES[name])
        for port, method, pattern, fn in module.routes(args):
            by_port.setdefault(port, []).append((method, pattern, fn))

    servers = []
    for port, routes in by_port.items():
        server = ThreadingHTTPServer(("127.0.0.1", port), make_handler(routes))
        if port == HTTPS_PORT:
            certs = os.environ.get("CIP_STANDIN_CERTS", "/etc/cip-standins")
            context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
            context.load_cert_chain(os.path.join(certs, "server.crt"), os.path.join(certs, "server.key"))
            server.socket = context.wrap_socket(server.socket, server_side=True)
        servers.append(server)
    print("ready", flush=True)
    for server in servers[1:]:
        threading.Thread(target=server.serve_forever, daemon=True).start()
    servers[0].serve_forever()


if __name__ == "__main__":
    main()
