#!/usr/bin/env bash
# Starts the program as on the desktop, with every outside host played by its stand-in in stubs/:
# the stand-in servers on 127.0.0.1, the stand-in Windows programs first on PATH, and the Electron
# stand-in, which starts the program and prints the window's URL to open in a browser.
# usage: bash stubs/start.sh [WEB_PORT]   (default 5080)
set -e
stubs="$(cd "$(dirname "$0")" && pwd)"
port="${1:-5080}"
mkdir -p "$stubs/records"

[ -d "$stubs/electron/node_modules" ] || (cd "$stubs/electron" && npm install --no-audit --no-fund)
dotnet build "$stubs/../src" -nologo -v quiet -clp:ErrorsOnly

pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
trap 'exit 130' INT
trap 'exit 143' TERM
for server in "model_server.py 5091" "market_server.py 5092" "update_server.py 5093"; do
    set -- $server
    if [ -f "$stubs/$1" ]; then
        python3 "$stubs/$1" "$2" &
        pids+=($!)
    fi
done

export PATH="$stubs/bin:$PATH"
export Belvirex__UpdateUrl="${Belvirex__UpdateUrl:-http://127.0.0.1:5093/latest.json}"
export Belvirex__VCRedistInstallerUrl="${Belvirex__VCRedistInstallerUrl:-http://127.0.0.1:5093/installers/vc_redist.x64.exe}"
export Belvirex__PythonInstallerUrl="${Belvirex__PythonInstallerUrl:-http://127.0.0.1:5093/installers/python-3.12.10-amd64.exe}"
export Belvirex__DotNetSdkInstallerUrl="${Belvirex__DotNetSdkInstallerUrl:-http://127.0.0.1:5093/installers/dotnet-sdk-10.0.100-win-x64.exe}"
export Belvirex__CudaInstallerUrl="${Belvirex__CudaInstallerUrl:-http://127.0.0.1:5093/installers/cuda_12.8.1_windows.exe}"
export Belvirex__PluginMarketUrl="${Belvirex__PluginMarketUrl:-http://127.0.0.1:5092/index.json}"
# In the background with this standard input kept, so a "close" line still reaches it and a stop of
# this script ends it too.
node "$stubs/electron/main.js" "$stubs/../src/bin/Debug/net10.0/belvirex-client" "$port" <&0 &
pids+=($!)
wait $!
