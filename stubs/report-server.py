#!/usr/bin/env python3
"""Stand-in for the report server that Collect.ps1 sends to: listens on 127.0.0.1 at the port of
GuardianService/src/Guardian.json, stores each body POSTed to its ReportUrl as a new file in FOLDER
and answers 200; anything else gets 404. Usage: report-server.py FOLDER; stop it with kill."""
import http.server, json, os, sys, tempfile, urllib.parse

here = os.path.dirname(os.path.abspath(__file__))
with open(os.path.join(here, '..', 'GuardianService', 'src', 'Guardian.json')) as f:
    url = urllib.parse.urlsplit(json.load(f)['ReportUrl'])
folder = sys.argv[1]


class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path != url.path:
            return self.send_error(404)
        body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        handle, _ = tempfile.mkstemp(suffix='.json', dir=folder)
        with os.fdopen(handle, 'wb') as f:
            f.write(body)
        self.send_response(200)
        self.end_headers()

    def do_GET(self):
        self.send_error(404)


os.makedirs(folder, exist_ok=True)
http.server.HTTPServer(('127.0.0.1', url.port), Handler).serve_forever()
