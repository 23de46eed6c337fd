#!/usr/bin/env python3
"""Stand-in for the update server updates.cloud-desktop.example (HTTPS, port 443).

Points the name at loopback in /etc/hosts, makes a self-signed certificate for it (once a machine),
adds it to the system trust (update-ca-certificates also syncs Mono's store), then serves the files
put into the folder www/ beside this script. Needs root.
"""
import functools, http.server, os, ssl, subprocess

HOST = "updates.cloud-desktop.example"
ADDRESS = "127.0.0.1"
HERE = os.path.dirname(os.path.abspath(__file__))
ROOT = os.path.join(HERE, "www")
# One certificate a machine: Mono finds a trusted root by its subject, so a second certificate for
# the same name would stand behind the first.
CERT = "/usr/local/share/ca-certificates/telrirel-update-server.crt"
KEY = "/etc/ssl/private/telrirel-update-server.key"

with open("/etc/hosts") as hosts:
    known = any(HOST in line.split() for line in hosts)
if not known:
    with open("/etc/hosts", "a") as hosts:
        hosts.write(f"{ADDRESS} {HOST}\n")

if not (os.path.exists(CERT) and os.path.exists(KEY)):
    os.makedirs(os.path.dirname(KEY), exist_ok=True)
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                    "-subj", f"/CN={HOST}", "-addext", f"subjectAltName=DNS:{HOST}",
                    "-keyout", KEY, "-out", CERT], check=True, capture_output=True)
# Run every time, so that a Mono installed after the certificate was made trusts it too.
subprocess.run(["update-ca-certificates"], check=True, capture_output=True)

os.makedirs(ROOT, exist_ok=True)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(CERT, KEY)
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=ROOT)
server = http.server.ThreadingHTTPServer((ADDRESS, 443), handler)
server.socket = context.wrap_socket(server.socket, server_side=True)
print(f"serving {ROOT} as https://{HOST}/", flush=True)
server.serve_forever()
