#!/usr/bin/env python3
"""Stand-in for the settings API server and the update server, on 127.0.0.1.

GET .../get_settings.php?qr_code=CODE answers the JSON in DATA/CODE.json (the phone's side: the
file is read at each request, so an edit shows at the next one), and 404 for an unknown code.
Any other GET path is served as a plain file from FILES (the update manifest and its payload).

    python3 settings_api.py PORT DATA FILES
"""
import http.server
import os
import sys
import urllib.parse


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        if url.path.endswith("/get_settings.php"):
            codes = urllib.parse.parse_qs(url.query).get("qr_code", [""])
            path = os.path.join(self.server.data, os.path.basename(codes[0]) + ".json")
            content_type = "application/json"
        else:
            path = os.path.join(self.server.files, urllib.parse.unquote(url.path).lstrip("/"))
            content_type = "application/octet-stream"
        if not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    server.data, server.files = sys.argv[2], sys.argv[3]
    server.serve_forever()
