#!/usr/bin/env bash
# Builds, then runs the launcher's jobs end to end: each case starts the built fuyomi_start.exe as the
# README does, under Xvfb, against the update-server stand-in, answers its boxes with xdotool and checks
# the requests the stand-in got, the files in the case's folder and whether the main app stand-in ran.
set -u
cd "$(dirname "$0")/.."
dotnet build src -nologo -v q >/dev/null && dotnet build stubs -nologo -v q >/dev/null || { echo "build failed"; exit 1; }
LAUNCHER=$PWD/src/bin/Debug/net48/fuyomi_start.exe APP=$PWD/stubs/bin/Debug/net48/fuyomi.exe
SERVER=$PWD/stubs/update_server.py TMP=$(mktemp -d) PIDS=() passed=0 failed=0
trap 'kill "${PIDS[@]}" 2>/dev/null; rm -rf "$TMP"' EXIT

waitfor() { for _ in $(seq 100); do eval "$1" && return 0; sleep 0.2; done; return 1; } # 20 s at most
if [ -z "${DISPLAY:-}" ]; then
  Xvfb -displayfd 3 -screen 0 1024x768x24 3>"$TMP/display" 2>/dev/null & PIDS+=($!)
  waitfor '[ -s "$TMP/display" ]' && export DISPLAY=:$(cat "$TMP/display")
fi

# setup NAME LOCAL_VERSION CHANNEL SERVER_VERSION: a fresh folder D with app/ (launcher, main app,
# data/ver.txt) and srv/ (the channel's version and an exe of other bytes), served by a new stand-in
setup() {
  D=$TMP/$1; mkdir -p "$D/app/data" "$D/srv/$3"; cp "$LAUNCHER" "$APP" "$D/app"
  printf '%s' "$2" >"$D/app/data/ver.txt"; printf '%s\n' "$4" >"$D/srv/$3/ver.txt"
  cp "$APP" "$D/srv/$3/fuyomi.exe"; echo new >>"$D/srv/$3/fuyomi.exe"
  python3 "$SERVER" "$D/srv" >"$D/port" 2>"$D/requests" & PIDS+=($!)
  waitfor '[ -s "$D/port" ]'
}
launch() { # launch [RUNTIME [OUT]]: the README's start command; L is the launcher's id
  (cd "$D/app" && MONO_IOMAP=all http_proxy=http://127.0.0.1:$(cat "$D/port") exec "${1:-mono}" fuyomi_start.exe >"$D/out${2:-}" 2>&1) &
  L=$!; PIDS+=($L)
}
window() { for w in $(xdotool search --onlyvisible --name .); do [ "$(xdotool getwindowname "$w")" = "$1" ] && echo "$w"; done; }
shown() { local title=$1; waitfor 'W=$(window "$title" | head -1); [ -n "$W" ]'; } # a visible window named $1: W
click() { local title=$1; shown "$title" && waitfor 'xdotool mousemove --window "$W" 10 10 click 1; sleep 0.3; ! window "$title" | grep -qx "$W"'; }
exited() { waitfor '! kill -0 $L 2>/dev/null'; }
# the main app ran, and is gone: with the copied runtime it is named fuyomi_start, and so is its zombie
# until PID 1 reaps it, which a later launcher would take for a first instance
started() { waitfor '[ -s "$D/app/started.txt" ] && ! pgrep -f "fuyomi\.exe" >/dev/null && ! pgrep -x fuyomi_start >/dev/null'; }
requests() { grep -c 'GET ' "$D/requests"; }
unchanged() { cmp -s "$APP" "$D/app/fuyomi.exe" && [ "$(cat "$D/app/data/ver.txt")" = "$1" ]; }
check() { # check NAME STEP...: the case passes when every step, run in order, succeeds
  local name=$1 step; shift
  for step; do eval "$step" || { echo "FAIL $name: $step"; failed=$((failed + 1)); kill "$L" 2>/dev/null; return; }; done
  echo "ok $name"; passed=$((passed + 1))
}

setup uptodate 1.0 1 1.0; launch
check "up to date" 'click OK' exited started 'grep -q "GET http://updates.example/app/f/1/ver.php?v=1.0 " "$D/requests"' \
  '[ $(requests) = 1 ]' 'unchanged 1.0'

setup yes 1.0 1 1.1; launch
check "update, Yes" 'click Yes' 'shown 更新完了' 'click OK' exited started 'cmp -s "$D/srv/1/fuyomi.exe" "$D/app/fuyomi.exe"' \
  '[ "$(sed "s/^\xef\xbb\xbf//" "$D/app/data/ver.txt")" = 1.1 ]'

setup no 1.0 1 1.1; launch
check "update, No" 'shown バージョンアップ' 'click No' exited started '[ $(requests) = 1 ]' 'unchanged 1.0'

setup beta b1.0 b b1.0; launch
check "beta channel" 'click OK' exited started 'grep -q "GET http://updates.example/app/f/b/ver.php?v=b1.0 " "$D/requests"'

setup second 1.0 1 1.1; cp /usr/bin/mono-sgen "$TMP/fuyomi_start"; launch "$TMP/fuyomi_start"; first=$L
check "second instance refused" 'shown バージョンアップ' 'launch "$TMP/fuyomi_start" 2' 'click OK' exited \
  '[ $(requests) = 1 ]' 'L=$first; click No' exited started

setup noexe 1.0 1 1.1; rm "$D/app/fuyomi.exe"; launch
check "failure: main app exe missing" 'click OK' 'click OK' exited '[ $(requests) = 0 ]' \
  'grep -q "Cannot find the specified file" "$D/out"' '[ ! -e "$D/app/started.txt" ]'

setup notfound 1.0 1 1.1; rm "$D/srv/1/fuyomi.exe"; launch
check "failure: download fails" 'click Yes' 'click OK' exited started 'grep -q "fuyomi.exe HTTP/1.[01]\" 404" "$D/requests"' \
  'unchanged 1.0'

SERVER=$PWD/tests/cutoff_server.py setup cutoff 1.0 1 1.1; launch
check "failure: download cut off partway" 'click Yes' 'click OK' exited started 'unchanged 1.0'

setup unreachable 1.0 1 1.1; kill "${PIDS[-1]}"; launch
check "failure: server unreachable" 'click OK' exited 'sleep 1; [ ! -e "$D/app/started.txt" ]'

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
