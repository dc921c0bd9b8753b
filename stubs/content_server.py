#!/usr/bin/env python3
"""Stand-in for the game's content server: serves the folder www/ beside this
file over HTTP on 127.0.0.1. The launcher keeps its own URLs and reaches this
server through http_proxy, so a request may carry the whole URL; the file is
found by the URL's path alone (/aoh/CurrentPatcher/<file>).
Usage: python3 content_server.py [PORT]  (0 or none: a free port; the port is printed)"""
import functools, http.server, os, sys, urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        return super().translate_path(urllib.parse.urlsplit(path).path)


root = os.path.join(os.path.dirname(os.path.abspath(__file__)), "www")
server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0),
                                         functools.partial(Handler, directory=root))
print(server.server_address[1], flush=True)
server.serve_forever()
