#!/bin/bash
# Builds the program, its tests and the stand-ins, then runs the tests with them: the stand-in
# compile service on 127.0.0.1:20112, cmd.exe from stubs/ on PATH, the modem-line shim in
# LD_PRELOAD for the board's pty, and xvfb-run's display for the tray icon.
set -e
cd "$(dirname "$0")/.."
gcc -shared -fPIC -o stubs/ptymodem.so stubs/ptymodem.c -ldl
dotnet build stubs/CompileServer
dotnet build tests
mono stubs/CompileServer/bin/Debug/net48/CompileServer.exe &
trap "kill $!" EXIT
until (exec 3<>/dev/tcp/127.0.0.1/20112) 2>/dev/null; do sleep 0.2; done
PATH="$PWD/stubs:$PATH" MONO_IOMAP=all LD_PRELOAD="$PWD/stubs/ptymodem.so" xvfb-run -a dotnet test tests --no-build
