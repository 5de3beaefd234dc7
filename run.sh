#!/usr/bin/env bash
# Builds and starts the stand-in website on 127.0.0.1:5080, then the program (under Xvfb when there is
# no display); the website stops when the program closes. The tiny stand-in Whisper model is made once.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src
dotnet build stubs/Server
out=$PWD/src/bin/Debug/net48
[ -f "$out/models/ggml-model.bin" ] || { mkdir -p "$out/models"; python3 stubs/make_tiny_model.py "$out/models/ggml-model.bin"; }
dotnet stubs/Server/bin/Debug/net10.0/Server.dll --urls http://127.0.0.1:5080 &
server=$!
trap 'kill $server' EXIT
# Whisper.net's native library loads under Mono only from the loader path.
export LD_LIBRARY_PATH=$out/runtimes/linux-$(uname -m | sed 's/x86_64/x64/;s/aarch64/arm64/')
if [ -n "${DISPLAY:-}" ]; then
  mono "$out/SelroZo.DesktopRecorder.exe"
else
  xvfb-run -a -s "-screen 0 1024x768x24" mono "$out/SelroZo.DesktopRecorder.exe"
fi
