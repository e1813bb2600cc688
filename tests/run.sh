#!/usr/bin/env bash
# Builds both programs, then runs them under Mono on the stand-in Windows host (stubs/), a fresh
# host for each test. Ends with "N passed, N failed" and exits 1 when a test fails.
cd "$(dirname "$0")/.." || exit 1
dotnet build SetupLauncher/SetupLauncher.csproj -nologo -v q || exit 1
launcher=$PWD/SetupLauncher/bin/Debug/net48/SetupLauncher.exe
service=$PWD/GuardianService/bin/Debug/net48
# Without a display a dialog throws, so an empty stderr shows that none was opened.
unset DISPLAY
passed=0 failed=0

# exits CODE EXE ARGS...: the program under Mono exits CODE; its stderr is left in $TMPDIR/stderr.
exits() { local want=$1 code=0; shift; mono "$@" 2>"$TMPDIR/stderr" || code=$?; [ "$code" = "$want" ]; }
# waitfor CONDITION: true once CONDITION holds, within 30 s.
waitfor() { for _ in $(seq 60); do eval "$1" && return; sleep 0.5; done; return 1; }
# guardian NAME: runs the built service under mono-service, its pid in $GUARDIAN_HOST/NAME.pid.
guardian() { mono-service -l:"$GUARDIAN_HOST/$1.pid" -d:"$service" "$service/GuardianService.exe"; }
server() { python3 stubs/report-server.py "$GUARDIAN_HOST/reports" 2>/dev/null & sleep 1; }
names_this_computer() { grep -qs "\"ComputerName\": \"$(uname -n)\"" "$@"; }
reported='names_this_computer "$GUARDIAN_HOST"/reports/*'

test_prerequisites() {
  reg powershell/3/powershellengine PowerShellVersion string 5.0
  exits 1 "$launcher" --check
  [ ! -s "$TMPDIR/stderr" ]
  reg powershell/3/powershellengine PowerShellVersion string 5.1
  rm "$MONO_REGISTRY_PATH/LocalMachine/software/microsoft/net framework setup/ndp/v4/full/values.xml"
  exits 1 "$launcher" --check
  [ ! -s "$TMPDIR/stderr" ]
}

test_setup_check() {
  exits 0 "$launcher" --check
  [ -z "$(find "$TMPDIR" -name 'SOLDARO-Setup-*')" ]
}

test_install_needs_its_payload() {
  cp SetupLauncher/src/Install-SOLDARO.ps1 "$GUARDIAN_HOST"
  code=0; pwsh -NoProfile -File "$GUARDIAN_HOST/Install-SOLDARO.ps1" -CheckOnly 2>/dev/null || code=$?
  [ "$code" = 1 ]
}

test_setup_install() {
  server
  exits 0 "$launcher"
  for file in GuardianService.exe Collect.ps1 Guardian.json; do [ -f "$ProgramFiles/SOLDARO/Guardian/$file" ]; done
  waitfor "$reported"
}

test_guardian_check() {
  mono "$service/GuardianService.exe" --check > "$TMPDIR/report"
  names_this_computer "$TMPDIR/report"
  mkdir "$GUARDIAN_HOST/bare"
  cp "$service/GuardianService.exe" "$service/Collect.ps1" "$GUARDIAN_HOST/bare"
  exits 2 "$GUARDIAN_HOST/bare/GuardianService.exe" --check
}

test_guardian_service() {
  # A stop while a run waits on a server that never answers ends the run, and is no timeout.
  python3 -c 'import socket, time; s = socket.create_server(("127.0.0.1", 8724)); time.sleep(60)' &
  guardian stop
  waitfor 'pgrep -f "$service/Collect.ps1" > /dev/null'
  pid=$(cat "$GUARDIAN_HOST/stop.pid"); kill "$pid"
  waitfor '! kill -0 "$pid" 2>/dev/null'
  [ -z "$(grep -rls таймауту "$GUARDIAN_HOST/eventlog"; pgrep -f "$service/Collect.ps1")" ]
  kill $!
  guardian down
  waitfor 'grep -rqs "Сбор или отправка отчёта не удались. Код 4" "$GUARDIAN_HOST/eventlog"'
  kill "$(cat "$GUARDIAN_HOST/down.pid")"
  server
  guardian up
  waitfor "$reported"
}

for name in prerequisites setup_check install_needs_its_payload setup_install guardian_check guardian_service; do
  (
    export GUARDIAN_HOST TMPDIR
    GUARDIAN_HOST=$(mktemp -d) TMPDIR=$(mktemp -d)
    . stubs/host.sh
    # Stops what the test started: the report server and each service by its lock file.
    trap 'kill $(jobs -p) $(cat "$GUARDIAN_HOST"/*.pid "$GUARDIAN_HOST"/services/*.pid 2>/dev/null) 2>/dev/null || true; sleep 1; rm -rf "$GUARDIAN_HOST" "$TMPDIR"' EXIT
    set -e
    "test_$name"
  )
  if [ $? = 0 ]; then passed=$((passed + 1)); echo "PASS $name"; else failed=$((failed + 1)); echo "FAIL $name"; fi
done
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
