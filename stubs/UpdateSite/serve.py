#!/usr/bin/env python3
"""升级网站的替身（stand-in）：mAppUrl 与 mUpgradeExeUrl 所指的网站在此无法访问。
在 127.0.0.1:PORT（默认 8080）上按请求网址的路径提供本目录下的文件；
网关经 http_proxy 指向这里，代理式请求行带完整网址，只取其路径。"""
import functools, http.server, os, sys, urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        return super().translate_path(urllib.parse.urlsplit(path).path)


port = int(sys.argv[1]) if len(sys.argv) > 1 else 8080
handler = functools.partial(Handler, directory=os.path.dirname(os.path.abspath(__file__)))
http.server.ThreadingHTTPServer(('127.0.0.1', port), handler).serve_forever()
