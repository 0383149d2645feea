#!/usr/bin/env python3
"""Stand-in for SEEDUpdate's update and security servers (devupdate.example and
devsecurity.example), which cannot be had here; not the real servers.

A static-file HTTP server on 127.0.0.1:PORT that serves ROOT/HOST/PATH for a
request to http://HOST/PATH. It takes the proxy form of a request, so the
updater reaches it through http_proxy=http://127.0.0.1:PORT.

Usage: update_server.py PORT ROOT
"""
import functools
import http.server
import sys
import urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        url = urllib.parse.urlsplit(path)
        host = url.netloc or self.headers.get("Host", "")
        return super().translate_path("/" + host.split(":")[0] + url.path)


port, root = int(sys.argv[1]), sys.argv[2]
http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Handler, directory=root)).serve_forever()
