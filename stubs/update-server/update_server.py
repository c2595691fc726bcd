#!/usr/bin/env python3
"""Stand-in for the update server, which cannot be had here.

Serves a folder (second argument, default: this folder's "www") over HTTPS on localhost (port from
the first argument, default 8766). The certificate is made for localhost on first use (openssl) in
this folder's "cert" and trusted for Mono with `cert-sync --user`. Point UpdateManifestUrl in
settings.json at https://localhost:PORT/version.json to use it.
"""
import functools
import os
import ssl
import subprocess
import sys
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))


def ensure_certificate(folder):
    cert = os.path.join(folder, "localhost.pem")
    key = os.path.join(folder, "localhost.key")
    if not os.path.exists(cert):
        os.makedirs(folder, exist_ok=True)
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                        "-subj", "/CN=localhost", "-addext", "subjectAltName=DNS:localhost",
                        "-keyout", key, "-out", cert], check=True, capture_output=True)
    subprocess.run(["cert-sync", "--user", cert], check=True, capture_output=True)
    return cert, key


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8766
    root = os.path.abspath(sys.argv[2]) if len(sys.argv) > 2 else os.path.join(HERE, "www")
    cert, key = ensure_certificate(os.path.join(HERE, "cert"))
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server = ThreadingHTTPServer(("localhost", port), functools.partial(SimpleHTTPRequestHandler, directory=root))
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
