#!/usr/bin/env bash
# Starts the built launcher under Mono with stubs/ first on PATH (for shutdown.exe), from the working
# folder run/, where the relative name under which it starts Windows PowerShell leads to
# stubs/powershell. Mono looks that name up with its backslashes, then opens it with them turned
# into slashes, so both forms are linked. Arguments (such as /kiosk) go to the launcher.
set -e
root=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$root/run/WindowsPowerShell/v1.0"
ln -sfn "$root/stubs/powershell" "$root/run/WindowsPowerShell/v1.0/powershell.exe"
ln -sfn "$root/stubs/powershell" "$root/run/WindowsPowerShell\\v1.0\\powershell.exe"
cd "$root/run"
PATH="$root/stubs:$PATH" exec mono "$root/BraveRen/bin/Debug/net48/BraveRen.exe" "$@"
