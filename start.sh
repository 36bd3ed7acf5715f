#!/bin/bash
# Builds and starts zenmetia here, under Mono, with the stand-ins from stubs/ (see README): the
# compile settings point at the stand-in compile service, and a socat pty pair in the program's
# folder stands in for a board, COM3 for the program and board for the board.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -o stubs/ptymodem.so stubs/ptymodem.c -ldl
dotnet build src
dotnet build stubs/CompileServer
stubs="$PWD/stubs"
cd src/bin/Debug/net48
sed -i 's#value="[^"]*/arduino/v2/api/compile"#value="http://127.0.0.1:20112/arduino/v2/api/compile"#' zenmetia.exe.config
mono "$stubs/CompileServer/bin/Debug/net48/CompileServer.exe" &
socat pty,raw,echo=0,link=COM3 pty,raw,echo=0,link=board &
trap 'kill $(jobs -p)' EXIT
export PATH="$stubs:$PATH" MONO_IOMAP=all LD_PRELOAD="$stubs/ptymodem.so"
if [ -n "$DISPLAY" ]; then mono zenmetia.exe; else xvfb-run -a mono zenmetia.exe; fi
