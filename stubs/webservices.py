#!/usr/bin/env python3
"""Stand-in for the vendor's web services, on this machine only.

- GET /api/internal/vpn?username=E&password=H: the servers of servers.json (JSON) for a user of
  users.txt whose H is HashUtil.HashString(password, lower-cased e-mail); 401 for anyone else.
- GET /api/info: the caller's address and location, from addresses.json, as the XML GeoLocation reads.
- GET /api/license: the licence service, which refuses every machine (403).
- GET /downloads/NetBalancerSetup.exe: the installer stand-in, built from installer/.
Usage: python3 stubs/webservices.py [--port 8731] [--https-port 443 --cert C --key K]
"""
import argparse, base64, hashlib, ipaddress, json, os, ssl, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs
from xml.sax.saxutils import escape

HERE = os.path.dirname(os.path.abspath(__file__))


def load_users():
    users = {}
    with open(os.path.join(HERE, "users.txt")) as f:
        for line in f:
            if line.strip() and not line.startswith("#"):
                email, password = line.split()
                digest = hashlib.sha512((password + email.lower()).encode("utf-8")).digest()
                users[email] = base64.b64encode(digest).decode("ascii")
    return users


def locate(address):
    with open(os.path.join(HERE, "addresses.json")) as f:
        ranges = json.load(f)
    ip = ipaddress.ip_address(address)
    for r in ranges:
        if ip in ipaddress.ip_network(r["network"]):
            return r
    return None


class Handler(BaseHTTPRequestHandler):
    def send(self, code, body, kind):
        data = body.encode("utf-8") if isinstance(body, str) else body
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlparse(self.path)
        query = parse_qs(url.query)
        if url.path == "/api/internal/vpn":
            user = query.get("username", [""])[0]
            if user and load_users().get(user) == query.get("password", [""])[0]:
                with open(os.path.join(HERE, "servers.json")) as f:
                    return self.send(200, f.read(), "application/json")
            return self.send(401, json.dumps({"error": "Wrong e-mail or password."}), "application/json")
        if url.path == "/api/info":
            address = self.client_address[0]
            place = locate(address)
            if place is None:
                return self.send(404, "<error>unknown address</error>", "text/xml")
            xml = "<location><ip>%s</ip><country-code>%s</country-code><country-name>%s</country-name>" \
                  "<city>%s</city><latitude>%s</latitude><longitude>%s</longitude></location>" % tuple(
                      escape(str(v)) for v in (address, place["countryCode"], place["country"], place["city"],
                                               place["lat"], place["lon"]))
            return self.send(200, xml, "text/xml")
        if url.path == "/api/license":
            return self.send(403, "refused", "text/plain")
        if url.path == "/downloads/NetBalancerSetup.exe":
            with open(os.path.join(HERE, "installer", "bin", "Debug", "net48", "SetupStandIn.exe"), "rb") as f:
                return self.send(200, f.read(), "application/octet-stream")
        if url.path == "/":
            return self.send(200, "stand-in", "text/plain")
        self.send(404, "not found", "text/plain")


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=8731)
    parser.add_argument("--https-port", type=int)
    parser.add_argument("--cert")
    parser.add_argument("--key")
    args = parser.parse_args()
    servers = [ThreadingHTTPServer(("127.0.0.1", args.port), Handler)]
    if args.https_port:
        secure = ThreadingHTTPServer(("127.0.0.1", args.https_port), Handler)
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(args.cert, args.key)
        secure.socket = context.wrap_socket(secure.socket, server_side=True)
        servers.append(secure)
    for s in servers[1:]:
        threading.Thread(target=s.serve_forever, daemon=True).start()
    print("web services stand-in on 127.0.0.1:%d" % args.port, flush=True)
    servers[0].serve_forever()


if __name__ == "__main__":
    main()
