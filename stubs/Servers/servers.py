#!/usr/bin/env python3
"""Stands in for torbeNor's two servers, on 127.0.0.1 only.

- The licence server (TORBENOR_API_URL=<base>): takes licence requests (POST /v1/request) and receipts
  (POST /v1/receipt), and refuses every licence: GET /v1/result/<reference> answers "rejected" for a
  request it took, 404 (not answered yet) for any other reference. It never issues a key.
- The update feed (TORBENOR_UPDATE_URL=<base>/version.json): the version manifest and the release notes
  (/changelog.json) built from the options below, and the files of --files under /dl/<name>.

usage: servers.py [--port N] [--version V] [--notes TEXT] [--notes-th TEXT] [--files DIR]
Prints its base address (http://127.0.0.1:<port>) as the first line, then serves until stopped.
"""
import argparse, datetime, itertools, json, os, re
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ap = argparse.ArgumentParser()
ap.add_argument("--port", type=int, default=0, help="0 = any free port")
ap.add_argument("--version", default="1.0.1", help="the version the manifest offers")
ap.add_argument("--notes", default="", help="release notes, one change a line")
ap.add_argument("--notes-th", default="", help="the same notes in Thai")
ap.add_argument("--files", help="folder whose files are served under /dl/")
opt = ap.parse_args()
requests = {}   # reference -> the request as it came


def lines(text):
    """The notes one change a line, without their bullets (as the editor splits them)."""
    return [l.strip().lstrip("-* ").strip() for l in re.split(r"[\n\r·•]", text) if l.strip().lstrip("-* ").strip()]


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body, kind="application/json"):
        data = body if isinstance(body, bytes) else json.dumps(body, ensure_ascii=False).encode()
        self.send_response(code)   # also sends the Date header the editor reads as network time
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        try:
            msg = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"null")
        except ValueError:
            return self.reply(400, {"error": "not JSON"})
        ref = msg.get("reference", "") if isinstance(msg, dict) else ""
        if self.path == "/v1/request" and ref and str(msg.get("body", "")).startswith("TORBENOR-REQUEST\n"):
            requests[ref] = msg
            return self.reply(202, {"reference": ref})
        if self.path == "/v1/receipt" and ref and str(msg.get("blob", "")).startswith("TORBENOR-RECEIPT\n"):
            return self.reply(202, {"reference": ref, "event": msg.get("event")})
        self.reply(400, {"error": "not a request or receipt"})

    def do_GET(self):
        path = self.path.split("?")[0]
        base = "http://127.0.0.1:%d" % self.server.server_port
        if path.startswith("/v1/result/"):
            if path[len("/v1/result/"):] in requests:
                return self.reply(200, {"status": "rejected", "reason": "This stand-in licence server issues no licences."})
            return self.reply(404, {"error": "no answer yet"})
        if path == "/version.json":
            return self.reply(200, {"version": opt.version, "url": base + "/", "notes": opt.notes,
                                    "notesTh": opt.notes_th, "setup": base + "/dl/torbenor-setup.exe"})
        if path == "/changelog.json":
            items = [{"kind": "new", "en": en or th, "th": th or en}
                     for en, th in itertools.zip_longest(lines(opt.notes), lines(opt.notes_th), fillvalue="")]
            return self.reply(200, [{"version": opt.version, "date": datetime.date.today().isoformat(), "items": items}])
        name = os.path.basename(path[len("/dl/"):]) if path.startswith("/dl/") else ""
        if opt.files and name and os.path.isfile(os.path.join(opt.files, name)):
            with open(os.path.join(opt.files, name), "rb") as f:
                return self.reply(200, f.read(), "application/octet-stream")
        self.reply(404, {"error": "not found"})

    def log_message(self, *args):
        pass


server = ThreadingHTTPServer(("127.0.0.1", opt.port), Handler)
print("http://127.0.0.1:%d" % server.server_port, flush=True)
server.serve_forever()
