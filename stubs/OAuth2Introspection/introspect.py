# Stand-in for an OAuth 2.0 provider's token introspection endpoint (RFC 7662), which the test mail server
# (dovecot's oauth2 passdb, introspection_mode = post) asks whether an XOAUTH2 access token is valid and whose
# it is. Started by tests/IxneVexMail.Tests/dovecot/start.sh: python3 introspect.py PORT TOKENS_FILE, on
# 127.0.0.1. TOKENS_FILE holds the tokens it has been handed, one "token user" a line (the tests add
# theirs); it is read at each request. A listed token is active for its user, any other is not.
import json
import sys
import urllib.parse
from http.server import BaseHTTPRequestHandler, HTTPServer


def lookup(token):
    try:
        with open(sys.argv[2], encoding="utf-8") as tokens:
            for line in tokens:
                parts = line.split()
                if len(parts) == 2 and parts[0] == token:
                    return parts[1]
    except FileNotFoundError:
        pass
    return None


class Introspection(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", "0"))).decode("ascii")
        token = urllib.parse.parse_qs(body).get("token", [""])[0]
        user = lookup(token)
        answer = {"active": True, "username": user} if user else {"active": False}
        data = json.dumps(answer).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


HTTPServer(("127.0.0.1", int(sys.argv[1])), Introspection).serve_forever()
