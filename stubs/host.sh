# Stand-in Windows host, sourced by a shell (". stubs/host.sh") before SetupLauncher or
# GuardianService runs under Mono. Its state lies in $GUARDIAN_HOST (default .host/): Mono's
# registry with the two keys SetupLauncher checks, System32 with powershell.exe and sc.exe first on
# PATH, Program Files, the event log and the services that sc.exe created.
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
export GUARDIAN_HOST=${GUARDIAN_HOST:-$stubs/../.host}
mkdir -p "$GUARDIAN_HOST" && GUARDIAN_HOST=$(cd "$GUARDIAN_HOST" && pwd)
# reg KEY NAME TYPE VALUE: one value under HKLM\SOFTWARE\Microsoft\KEY, key in lower case.
reg() {
  mkdir -p "$GUARDIAN_HOST/registry/LocalMachine/software/microsoft/$1"
  echo "<values><value name=\"$2\" type=\"$3\">$4</value></values>" > "$GUARDIAN_HOST/registry/LocalMachine/software/microsoft/$1/values.xml"
}
reg "net framework setup/ndp/v4/full" Release int 528040
reg powershell/3/powershellengine PowerShellVersion string 5.1.19041.1
sys=$GUARDIAN_HOST/System32
mkdir -p "$sys/WindowsPowerShell/v1.0" "$GUARDIAN_HOST/ProgramFiles"
# Mono looks the backslashed name up in PATH, then runs the slashed one: both must be there.
ln -sf "$stubs/powershell.exe" "$sys/WindowsPowerShell/v1.0/powershell.exe"
ln -sf "$stubs/powershell.exe" "$sys/WindowsPowerShell\\v1.0\\powershell.exe"
ln -sf "$stubs/sc.exe" "$sys/sc.exe"
export MONO_REGISTRY_PATH=$GUARDIAN_HOST/registry ProgramFiles=$GUARDIAN_HOST/ProgramFiles
export MONO_EVENTLOG_TYPE=local:$GUARDIAN_HOST/eventlog PATH=$sys:$HOME/.dotnet/tools:$PATH
