#!/usr/bin/env python3
"""Stand-in for the patch server: a static HTTPS file server on localhost.

It serves the folder named on the command line (channel.json, signatures/<sha256>.json,
<release>/manifest.json and <release>/payload/<path>) with the self-signed certificate for
localhost kept beside this file. Usage: patch_server.py FOLDER [PORT]
"""
import functools
import http.server
import os
import ssl
import sys

here = os.path.dirname(os.path.abspath(__file__))
folder, port = sys.argv[1], int(sys.argv[2]) if len(sys.argv) > 2 else 8443


class Quiet(http.server.SimpleHTTPRequestHandler):
    def log_message(self, format, *args):
        pass


handler = functools.partial(Quiet, directory=folder)
server = http.server.ThreadingHTTPServer(("127.0.0.1", port), handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(here, "localhost.pem"), os.path.join(here, "localhost-key.pem"))
server.socket = context.wrap_socket(server.socket, server_side=True)
print("serving", folder, "on port", port, flush=True)
server.serve_forever()
