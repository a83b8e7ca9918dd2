#!/usr/bin/env python3
"""Stand-in for the Belvirex plug-in market (the index JSON and release zips the GitHub repository
NORDEFEN/Belvirex publishes). Serves /index.json, built from the plug-in sources in stubs/plugins/,
and /releases/<id>/<version>.zip, zipped on request from the same sources with the manifest's
Version set to the release's. Each plug-in has releases 1.0.0 and 1.1.0 (same major as the client,
1.x) and 2.0.0 (not compatible).

    python3 stubs/market_server.py [port]      (default 5092, listens on 127.0.0.1)

Point the program at it with Belvirex__PluginMarketUrl=http://127.0.0.1:5092/index.json.
"""
import io
import json
import os
import sys
import zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PLUGINS = os.path.join(os.path.dirname(os.path.abspath(__file__)), "plugins")
SKIPPED = {"bin", "obj", "__pycache__", ".venv"}

# Market texts of the known stand-in plug-ins; any other folder gets plain defaults.
INFO = {
    "Belvirex.Function.Todo": ("待办事项", "让角色记住你的待办事项，并在角落里显示今日待办。", "Belvirex 官方", ["效率", "官方"]),
    "Belvirex.Function.TimedTask": ("定时任务", "按时间表提醒角色去做事，依赖待办事项插件。", "Belvirex 官方", ["效率", "官方", "时间"]),
    "Belvirex.Function.Python": ("Python 运行环境", "为角色准备一个 Python 环境并调用其中的脚本。", "社区开发者", ["开发", "Python"]),
}
RELEASES = [("1.0.0", "首个版本。"), ("1.1.0", "修复若干问题，改进界面。"), ("2.0.0", "适配 2.x 客户端，不兼容 1.x。")]


def plugin_ids():
    return sorted(d for d in os.listdir(PLUGINS) if os.path.isfile(os.path.join(PLUGINS, d, "manifest.json")))


def index(base):
    packages = []
    for n, plugin_id in enumerate(plugin_ids()):
        name, description, author, tags = INFO.get(plugin_id, (plugin_id.split(".")[-1], plugin_id, "Belvirex", []))
        releases = {}
        for r, (version, note) in enumerate(RELEASES):
            releases[version] = {
                "Date": "2026-%02d-%02dT10:00:00" % (3 * r + 1, 10 + n),
                "Note": note,
                "File": "%s/releases/%s/%s.zip" % (base, plugin_id, version),
            }
        packages.append({"Id": plugin_id, "Name": name, "Description": description, "Author": author,
                         "Source": "https://github.com/NORDEFEN/Belvirex", "Tags": tags, "Releases": releases})
    return packages


def release_zip(plugin_id, version):
    folder = os.path.join(PLUGINS, plugin_id)
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as archive:
        for root, dirs, files in os.walk(folder):
            dirs[:] = [d for d in dirs if d not in SKIPPED]
            for file in files:
                path = os.path.join(root, file)
                name = os.path.relpath(path, folder).replace(os.sep, "/")
                if name == "manifest.json":
                    with open(path, encoding="utf-8") as f:
                        manifest = json.load(f)
                    manifest["Version"] = version
                    archive.writestr(name, json.dumps(manifest, ensure_ascii=False, indent=2))
                else:
                    archive.write(path, name)
    return buffer.getvalue()


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        parts = self.path.split("?")[0].strip("/").split("/")
        if parts == ["index.json"]:
            body = json.dumps(index("http://" + self.headers["Host"]), ensure_ascii=False).encode()
            return self.send(200, "application/json; charset=utf-8", body)
        if len(parts) == 3 and parts[0] == "releases" and parts[2].endswith(".zip"):
            plugin_id, version = parts[1], parts[2][:-4]
            if plugin_id in plugin_ids() and version in dict(RELEASES):
                return self.send(200, "application/zip", release_zip(plugin_id, version))
        self.send(404, "text/plain", b"not found")

    def send(self, status, content_type, body):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 5092
    print("market stand-in on http://127.0.0.1:%d/index.json" % port, flush=True)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
