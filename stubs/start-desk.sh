#!/usr/bin/env bash
# Starts the desk with the stand-ins: builds the reader stand-in (stubs/uFCoder), starts the Telmera
# server stand-in (stubs/TelmeraServer) on http://localhost:5080 in the background, runs the desk with
# the reader's card file in UFR_STUB_CARD, and stops the server when the desk closes.
set -euo pipefail
cd "$(dirname "$0")/.."

gcc -shared -fPIC -o stubs/uFCoder/libuFCoder.so stubs/uFCoder/uFCoder.c
export LD_LIBRARY_PATH="$PWD/stubs/uFCoder${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export UFR_STUB_CARD="${UFR_STUB_CARD:-${TMPDIR:-/tmp}/ufr-card.txt}"
# The reader is attached while its card file exists.
touch "$UFR_STUB_CARD"

dotnet build stubs/TelmeraServer -v q -nologo
dotnet build Telmera.CheckIn.Desktop -v q -nologo
dotnet stubs/TelmeraServer/bin/Debug/net10.0/TelmeraServer.dll --urls http://localhost:5080 &
server=$!
trap 'kill $server' EXIT

dotnet Telmera.CheckIn.Desktop/bin/Debug/net10.0/Telmera.CheckIn.dll "$@"
