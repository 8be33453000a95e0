#!/usr/bin/env python3
"""Stand-in for an Exchange server's Autodiscover service (the plain-XML Outlook protocol), for
machines without Exchange; not Exchange itself (see README.md). It serves
POST /autodiscover/autodiscover.xml over HTTPS on localhost port 443, answering from the
organisation in organisation.txt beside it, with a self-signed certificate that it makes with
openssl when it starts.

    python3 stubs/autodiscover.py [command ...]

With a command, it serves while the command runs and exits with the command's status.
"""
import base64
import os
import ssl
import subprocess
import sys
import tempfile
import threading
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, HTTPServer
from xml.sax.saxutils import escape

HERE = os.path.dirname(os.path.abspath(__file__))
REQUEST_NS = "{http://schemas.microsoft.com/exchange/autodiscover/outlook/requestschema/2006}"
RESPONSE = ('<?xml version="1.0" encoding="utf-8"?>'
            '<Autodiscover xmlns="http://schemas.microsoft.com/exchange/autodiscover/responseschema/2006">'
            '%s</Autodiscover>')
OUTLOOK = ('<Response xmlns="http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a">'
           '<Account><AccountType>email</AccountType>%s</Account></Response>')
ERROR = ('<Response><Error><ErrorCode>500</ErrorCode>'
         '<Message>The email address can\'t be found.</Message></Error></Response>')


def organisation():
    """The mailboxes by address, and the moved addresses with their new ones."""
    mailboxes, moved = {}, {}
    with open(os.path.join(HERE, "organisation.txt")) as data:
        for line in data:
            fields = line.rstrip("\n").split("|")
            if line.startswith("#"):
                continue
            if len(fields) == 2:
                moved[fields[0].lower()] = fields[1]
            elif len(fields) >= 8:
                mailboxes[fields[0].lower()] = fields
    return mailboxes, moved


def settings(mailbox):
    _, _, _, server, server_dn, version, proxy, _ = mailbox[:8]
    protocols = ("<Protocol><Type>EXCH</Type><Server>%s</Server><ServerDN>%s</ServerDN>"
                 "<ServerVersion>%s</ServerVersion></Protocol>" % (escape(server), escape(server_dn), version))
    if proxy:
        protocols += "<Protocol><Type>EXPR</Type><Server>%s</Server></Protocol>" % escape(proxy)
    return OUTLOOK % ("<Action>settings</Action>" + protocols)


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path.lower() != "/autodiscover/autodiscover.xml":
            return self.answer(404, "")
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        address = ET.fromstring(body).findtext("%sRequest/%sEMailAddress" % (REQUEST_NS, REQUEST_NS)) or ""
        mailboxes, moved = organisation()
        mailbox = mailboxes.get(address.lower())
        if address.lower() in moved:
            answer = OUTLOOK % ("<Action>redirectAddr</Action><RedirectAddr>%s</RedirectAddr>"
                                % escape(moved[address.lower()]))
        elif mailbox is None:
            answer = ERROR
        elif mailbox[7] and not self.password_is(mailbox[7]):
            return self.answer(401, "", [("WWW-Authenticate", 'Basic realm="localhost"')])
        else:
            answer = settings(mailbox)
        self.answer(200, RESPONSE % answer, [("Content-Type", "text/xml; charset=utf-8")])

    def password_is(self, password):
        # The client sends the logged-on account's name, so only the password is checked.
        scheme, _, credentials = self.headers.get("Authorization", "").partition(" ")
        if scheme.lower() != "basic":
            return False
        return base64.b64decode(credentials).decode("utf-8").partition(":")[2] == password

    def answer(self, status, text, headers=()):
        data = text.encode("utf-8")
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def main():
    folder = tempfile.mkdtemp()
    cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", cert,
                    "-days", "30", "-subj", "/CN=localhost", "-addext", "subjectAltName=DNS:localhost"],
                   check=True, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server = HTTPServer(("localhost", 443), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    if len(sys.argv) < 2:
        server.serve_forever()
    threading.Thread(target=server.serve_forever, daemon=True).start()
    sys.exit(subprocess.call(sys.argv[1:]))


if __name__ == "__main__":
    main()
