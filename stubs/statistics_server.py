#!/usr/bin/env python3
"""Stand-in for the vendor's statistics server (the URL fixed in RetailStatistics.URL).

Not the real service: it listens on 127.0.0.1 at the port given, answers 200 to a multipart
POST such as StatSenderUtil sends, and saves the uploaded part as <deviceId>_<file name> in the
folder given.  Usage: python3 stubs/statistics_server.py PORT FOLDER
"""
import email.parser
import email.policy
import os
import sys
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        query = urllib.parse.parse_qs(urllib.parse.urlsplit(self.path).query)
        device = query.get("deviceId", ["unknown"])[0]
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        head = "Content-Type: %s\r\n\r\n" % self.headers.get("Content-Type", "")
        message = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(head.encode() + body)
        saved = 0
        for part in message.iter_parts() if message.is_multipart() else []:
            name = os.path.basename(part.get_filename() or "upload")
            with open(os.path.join(self.server.folder, "%s_%s" % (os.path.basename(device), name)), "wb") as f:
                f.write(part.get_payload(decode=True) or b"")
            saved += 1
        self.send_response(200 if saved else 400)
        self.end_headers()
        self.wfile.write(b"OK" if saved else b"no file part")

    def log_message(self, fmt, *args):
        sys.stderr.write("statistics_server: " + fmt % args + "\n")


def main():
    port, folder = int(sys.argv[1]), sys.argv[2]
    os.makedirs(folder, exist_ok=True)
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    server.folder = folder
    server.serve_forever()


if __name__ == "__main__":
    main()
