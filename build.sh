#!/usr/bin/env bash
# Builds everything (the C engine stand-in, the Acute.exe stand-in, the plug-in, the host
# stand-ins) and runs the tests under Mono.
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
make -s -C "$root/stubs/AcuteRHEngine"
make -s -C "$root/stubs/AcuteExe"
make -s -C "$root/stubs/NestUI"
export ACUTERH_DIR="$root/build/engine"
export LD_LIBRARY_PATH="$ACUTERH_DIR${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_IOMAP=all
# The tests run in build/run, as the start does.
"$root/stubs/Rhino/workdir.sh" "$root/build/run"
dotnet build "$root/Acute.slnx" -v q -nologo
# The tests' home is build/run/home, as the start's (NuGet and the SDK keep theirs); WinForms needs
# a display: a virtual one when there is none.
export NUGET_PACKAGES="${NUGET_PACKAGES:-$HOME/.nuget/packages}" DOTNET_CLI_HOME="${DOTNET_CLI_HOME:-$HOME}"
export HOME="$root/build/run/home"
x=(); [ -n "${DISPLAY:-}" ] || x=(xvfb-run -a)
"${x[@]}" dotnet test "$root/Acute.slnx" --no-build -nologo -v q "$@"
