# Stand-in for the program's web site, a server that can't be had here. It serves on this machine
# the version record that the update check reads (version.json beside this file, for any language
# code under /Text243/) and a plain page for the homepage, the releases and the feedback addresses.
# Start: python3 stubs/Site/site.py
import http.server
import pathlib

PORT = 8243  # the same port as ProjectLinks.Site in DortaRa/src/Recognition/ProjectLinks.cs
VERSION_FILE = pathlib.Path(__file__).with_name("version.json")
PAGES = {"/home/": "Homepage", "/releases/": "Releases", "/feedback/": "Feedback"}


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path.startswith("/Text243/"):
            body, kind = VERSION_FILE.read_bytes(), "application/json"
        elif self.path in PAGES:
            body, kind = f"<html><body><h1>{PAGES[self.path]}</h1></body></html>".encode(), "text/html"
        else:
            return self.send_error(404)
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


http.server.ThreadingHTTPServer(("localhost", PORT), Handler).serve_forever()
