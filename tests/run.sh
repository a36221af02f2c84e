#!/usr/bin/env bash
# Builds the launcher and runs the real Launcher.exe under Mono in its own Xvfb, one case a job of
# ../shared/jobs.md, each in a fresh folder laid out like the package. A case is judged by the
# launcher's log, the arguments the recording browser got, and whether a dialog showed.
set -u
cd "$(dirname "$0")/.."
dotnet build -c Release -v q -nologo >/dev/null || { echo "build failed"; echo "0 passed, 1 failed"; exit 1; }
port_open() { (exec 3<>/dev/tcp/127.0.0.1/18090) 2>/dev/null; }
# A panel left running would answer for the panel that the cases start.
if port_open; then echo "port 18090 is in use: stop that panel first"; echo "0 passed, 1 failed"; exit 1; fi
export LANG=C.UTF-8 MONO_IOMAP=all
node=$(command -v node)
work=$(mktemp -d)
pids=()
# -noreset: a display that resets when its last client leaves refuses the next launcher for a moment.
Xvfb -displayfd 9 -noreset -screen 0 1280x1024x24 9>"$work/display" 2>/dev/null & xvfb=$!
trap 'kill "${pids[@]}" $xvfb 2>/dev/null; rm -rf "$work"' EXIT
while [ ! -s "$work/display" ]; do sleep 0.1; done
export DISPLAY=:$(cat "$work/display")

newcase() { # a case's own temp folder (its log) and LocalApplicationData, with the recording browser
  c=$work/$1
  mkdir -p "$c/tmp" "$c/data/Google/Chrome/Application"
  printf '#!/bin/sh\nprintf "%%s\\n" "$@" > "$XDG_DATA_HOME/browser-args"\n' > "$c/data/Google/Chrome/Application/chrome.exe"
  chmod +x "$c/data/Google/Chrome/Application/chrome.exe"
}
package() { # the launcher's folder as the package lays it out
  app=$c/app
  mkdir -p "$app"
  cp bin/Release/net48/Launcher.exe stubs/ljt-panel.mjs "$app/"
  printf '{ "nodePath": "%s" }\n' "${1:-$node}" > "$app/config.json"
}
launch() { # runs $app's launcher for case $c, answers each dialog with Return; sets rc and dialog
  TMPDIR=$c/tmp XDG_DATA_HOME=$c/data mono "$app/Launcher.exe" & local p=$! w end=$((SECONDS + 90))
  dialog=0
  while kill -0 $p 2>/dev/null && [ $SECONDS -lt $end ]; do
    # xdotool's --name may miss CJK text, so every window's name is compared instead.
    for w in $(xdotool search --name . 2>/dev/null); do
      [ "$(xdotool getwindowname "$w" 2>/dev/null)" = 辣椒聊外挂 ] && dialog=1 && xdotool key --window "$w" Return 2>/dev/null
    done
    sleep 0.25
  done
  kill $p 2>/dev/null
  wait $p; rc=$?
  pids+=($(sed -n 's/.*panel spawned pid=\([0-9]*\).*/\1/p' "$c/tmp/ljt-launcher.log" 2>/dev/null))
}
stop_panels() {
  kill "${pids[@]}" 2>/dev/null; pids=()
  # Bounded, so a panel that no log line names fails the next case instead of hanging the run.
  for i in $(seq 50); do port_open || break; sleep 0.1; done
}
logged() { grep -qF -- "$1" "$c/tmp/ljt-launcher.log"; }
no_browser() { [ ! -e "$c/data/browser-args" ]; }

passed=0 failed=0 problems=""
expect() { # expect WHAT COMMAND...: WHAT is a problem of the case when the command fails
  local what=$1; shift
  "$@" >/dev/null 2>&1 || problems+=" [$what]"
}
verdict() {
  if [ -z "$problems" ]; then passed=$((passed+1)); echo "PASS $1"
  else failed=$((failed+1)); echo "FAIL $1:$problems"; fi
  problems=""
}

newcase happy; package
echo http://stale.invalid/ > "$app/panel-token.txt"
launch
link=$(cat "$app/panel-token.txt")
expect "node from config.json" logged "node=$node"
expect "panel spawned" logged "panel spawned pid="
expect "fresh link" grep -q '^http://127.0.0.1:18090/?token=' <<< "$link"
expect "--app= the link" grep -qxF -- "--app=$link" "$c/data/browser-args"
expect "profile argument" grep -q -- '^--user-data-dir=.*LJTApp/browser-profile$' "$c/data/browser-args"
expect "profile folder" test -d "$c/data/LJTApp/browser-profile"
expect "no dialog" test $dialog = 0
expect "exit 0" test $rc = 0
verdict "happy start"

newcase running
launch
expect "no second panel" logged "port 18090 open=True"
expect "no spawn" eval '! logged "panel spawned"'
expect "same link" grep -qxF -- "--app=$link" "$c/data/browser-args"
verdict "panel already running"
stop_panels

newcase bundled; package
mkdir "$app/node"; ln -s "$node" "$app/node/node.exe"
launch
expect "bundled node" logged "node=$app/node/node.exe"
expect "panel spawned" logged "panel spawned pid="
verdict "bundled node first"
stop_panels

newcase nonode; package /missing/node
launch
expect "dialog" test $dialog = 1
expect "no node" logged "node=(null)"
expect "no panel" eval '! logged "panel spawned"'
expect "no browser" no_browser
verdict "no node"

newcase noscript; package; rm "$app/ljt-panel.mjs"
launch
expect "dialog" test $dialog = 1
expect "script missing" logged "panel exists=False"
expect "no browser" no_browser
verdict "panel script missing"

newcase nolink; package
echo "not a link" > "$app/panel-token.txt"
"$node" -e "require('net').createServer(s => s.end()).listen(18090, '127.0.0.1')" & pids+=($!)
until port_open; do sleep 0.1; done
launch
expect "dialog" test $dialog = 1
expect "gave up" logged "no token, abort"
expect "no browser" no_browser
verdict "no link"
stop_panels

newcase fallback; package
rm -r "$c/data/Google"
launch
expect "fallback" logged "browser=(null, fallback)"
# Mono 6.8 refuses Process.Start(url), so the launcher's own dialog with the link shows.
expect "dialog" test $dialog = 1
expect "browser failed" logged "browser failed"
verdict "no browser found"
stop_panels

echo "$passed passed, $failed failed"
[ $failed = 0 ]
