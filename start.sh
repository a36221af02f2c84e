#!/usr/bin/env bash
# Builds the launcher, lays the package out beside Launcher.exe (the panel stand-in and a config.json
# naming this machine's node), and starts it with the Chrome stand-in in stubs/appdata.
# Runs in the X display that DISPLAY names.
set -e
cd "$(dirname "$0")"
dotnet build -c Release -v q -nologo >/dev/null
out=bin/Release/net48
cp stubs/ljt-panel.mjs "$out/"
printf '{ "nodePath": "%s" }\n' "$(command -v node)" > "$out/config.json"
# MONO_IOMAP lets the launcher's backslash paths resolve; LocalApplicationData is XDG_DATA_HOME.
MONO_IOMAP=all XDG_DATA_HOME="$PWD/stubs/appdata" exec mono "$out/Launcher.exe"
