#!/usr/bin/env python3
"""Stands in for the client's update feed and the vendors' download servers (GitHub releases for the
client installer; Microsoft, python.org and NVIDIA for the environment installers).

usage: python3 update_server.py PORT
  /latest.json        the feed with a newer minor version (1.1.0)
  /major.json         the feed with a newer major version (2.0.0), for the incompatible-update notice
  /download/NAME      a stand-in client installer
  /installers/NAME    a stand-in environment installer: vc_redist.x64.exe, python-3.12.10-amd64.exe,
                      dotnet-sdk-10.0.100-win-x64.exe, cuda_12.8.1_windows.exe
Each stand-in installer is a shell script: run, it appends its name and arguments to
stubs/records/installers.log; the VC++, Python and CUDA installers also mark their part as installed in
stubs/records/installed/, which the stand-in commands in stubs/bin (reg, python, nvidia-smi) then answer
(the .NET SDK's status comes from the machine's own dotnet).
Downloads are sent in slow chunks, so the program's progress bars can be seen moving.
"""
import json
import os
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

RECORDS = os.path.join(os.path.dirname(os.path.abspath(__file__)), "records")
ENVIRONMENT_INSTALLERS = {
    "vc_redist.x64.exe": "vcredist",
    "python-3.12.10-amd64.exe": "python",
    "dotnet-sdk-10.0.100-win-x64.exe": None,
    "cuda_12.8.1_windows.exe": "cuda",
}
FEEDS = {"/latest.json": ("1.1.0", "新增：插件市场分类\n修复：若干已知问题"),
         "/major.json": ("2.0.0", "全新插件接口\n旧版插件需要升级")}


def installer_script(name, part):
    mark = f'mkdir -p "{RECORDS}/installed" && touch "{RECORDS}/installed/{part}"\n' if part else ""
    script = (f'#!/bin/sh\n# stand-in installer {name}\nmkdir -p "{RECORDS}"\n'
              f'echo "$(date +%H:%M:%S) {name} $*" >> "{RECORDS}/installers.log"\n{mark}exit 0\n')
    # Padding after exit gives the download a size worth showing progress for.
    return (script + ("#" * 1023 + "\n") * 2048).encode()


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        port = self.server.server_address[1]
        path = self.path.split("?")[0]
        name = path.rsplit("/", 1)[-1]
        if path in FEEDS:
            version, notes = FEEDS[path]
            body = json.dumps({"version": version, "releaseNotes": notes,
                               "downloadUrl": f"http://127.0.0.1:{port}/download/belvirex-setup-{version}.exe"},
                              ensure_ascii=False).encode()
            return self.send(body, "application/json; charset=utf-8")
        if path.startswith("/download/") and name:
            return self.send(installer_script(name, None), "application/octet-stream", slow=True)
        if path.startswith("/installers/") and name in ENVIRONMENT_INSTALLERS:
            return self.send(installer_script(name, ENVIRONMENT_INSTALLERS[name]), "application/octet-stream", slow=True)
        self.send_error(404)

    def send(self, body, content_type, slow=False):
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        chunk = 65536 if slow else len(body)
        for start in range(0, len(body), chunk):
            self.wfile.write(body[start:start + chunk])
            if slow:
                time.sleep(0.05)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 5093
    print(f"update feed stand-in on http://127.0.0.1:{port}", flush=True)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
