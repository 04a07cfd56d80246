#!/usr/bin/env python3
"""Router stand-in: a plain replacement for the home router, which is a device, so that the
program can run and be tested here. It answers SSDP M-SEARCH for an InternetGatewayDevice on the
loopback of a private network namespace (see netns.sh), serves a root description with one
WANIPConnection service, and keeps an in-memory port forwarding table behind the SOAP actions
that miniupnpc sends: GetGenericPortMappingEntry, AddPortMapping and DeletePortMapping, with
UPnP's errors 713, 714 and 718. Nothing is forwarded. Usage: router.py [http-port]"""
import re
import socket
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

DEVICE = "urn:schemas-upnp-org:device:InternetGatewayDevice:1"
SERVICE = "urn:schemas-upnp-org:service:WANIPConnection:1"
HOST = "127.0.0.1"
PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 5431
DESCRIPTION = f"""<?xml version="1.0"?>
<root xmlns="urn:schemas-upnp-org:device-1-0">
<specVersion><major>1</major><minor>0</minor></specVersion>
<device><deviceType>{DEVICE}</deviceType><friendlyName>Router stand-in</friendlyName>
<serviceList><service><serviceType>{SERVICE}</serviceType>
<serviceId>urn:upnp-org:serviceId:WANIPConn1</serviceId><controlURL>/ctl/IPConn</controlURL>
<eventSubURL>/evt/IPConn</eventSubURL><SCPDURL>/WANIPCn.xml</SCPDURL></service></serviceList>
</device></root>"""
ERRORS = {401: "Invalid Action", 713: "SpecifiedArrayIndexInvalid",
          714: "NoSuchEntryInArray", 718: "ConflictInMappingEntry"}

table = []  # rows in the order they were added, each a dict of the entry's UPnP arguments
lock = threading.Lock()


def find(args):
    return next((row for row in table if row["NewExternalPort"] == args.get("NewExternalPort")
                 and row["NewProtocol"] == args.get("NewProtocol")), None)


def act(action, args):
    """Returns (error code or 0, output arguments)."""
    with lock:
        if action == "GetGenericPortMappingEntry":
            index = int(args.get("NewPortMappingIndex", "0"))
            return (0, table[index]) if index < len(table) else (713, None)
        row = find(args)
        if action == "AddPortMapping":
            if row and row["NewInternalClient"] != args.get("NewInternalClient"):
                return 718, None
            if row:
                row.update(args)
            else:
                table.append(dict(args))
            return 0, {}
        if action == "DeletePortMapping":
            if not row:
                return 714, None
            table.remove(row)
            return 0, {}
    return 401, None


def envelope(body):
    return ('<?xml version="1.0"?><s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/"'
            ' s:encodingStyle="http://schemas.xmlsoap.org/soap/encoding/"><s:Body>'
            + body + "</s:Body></s:Envelope>")


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, text):
        data = text.encode()
        self.send_response(status)
        self.send_header("Content-Type", 'text/xml; charset="utf-8"')
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path == "/rootDesc.xml":
            self.reply(200, DESCRIPTION)
        else:
            self.send_error(404)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", "0"))).decode()
        action = self.headers.get("SOAPAction", "").strip('"').split("#")[-1]
        args = dict(re.findall(r"<(New\w+)>([^<]*)</\1>", body))
        code, result = act(action, args)
        if code:
            self.reply(500, envelope(
                "<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring>"
                '<detail><UPnPError xmlns="urn:schemas-upnp-org:control-1-0">'
                f"<errorCode>{code}</errorCode><errorDescription>{ERRORS[code]}</errorDescription>"
                "</UPnPError></detail></s:Fault>"))
        else:
            out = "".join(f"<{k}>{escape(v)}</{k}>" for k, v in result.items())
            self.reply(200, envelope(f'<u:{action}Response xmlns:u="{SERVICE}">{out}</u:{action}Response>'))

    def log_message(self, format, *args):
        pass


def answer_searches():
    """Replies to each M-SEARCH for the gateway or its service with the description's URL."""
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    sock.bind(("", 1900))
    sock.setsockopt(socket.IPPROTO_IP, socket.IP_ADD_MEMBERSHIP,
                    socket.inet_aton("239.255.255.250") + socket.inet_aton(HOST))
    while True:
        data, sender = sock.recvfrom(2048)
        text = data.decode(errors="replace")
        match = re.search(r"^ST:\s*(\S+)", text, re.IGNORECASE | re.MULTILINE)
        if not text.startswith("M-SEARCH") or not match:
            continue
        st = match.group(1)
        if st in ("ssdp:all", "upnp:rootdevice"):
            st = DEVICE
        if st in (DEVICE, SERVICE):
            sock.sendto((f"HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=120\r\nEXT:\r\nST: {st}\r\n"
                         f"USN: uuid:00000000-0000-0000-0000-000000000001::{st}\r\n"
                         f"LOCATION: http://{HOST}:{PORT}/rootDesc.xml\r\n\r\n").encode(), sender)


if __name__ == "__main__":
    server = ThreadingHTTPServer((HOST, PORT), Handler)
    threading.Thread(target=answer_searches, daemon=True).start()
    print(f"router stand-in on http://{HOST}:{PORT}/rootDesc.xml", flush=True)
    server.serve_forever()
