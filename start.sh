#!/usr/bin/env bash
# Starts the host stand-in with the plug-in loaded and reads the command line from standard input.
# Builds first when the outputs are missing.
set -e
root="$(cd "$(dirname "$0")" && pwd)"
host="$root/build/Rhino/bin/Debug/net48/Rhino.exe"
plugin="$root/build/Acute/bin/Debug/net48/Acute.dll"
if [ ! -f "$host" ] || [ ! -f "$plugin" ] || [ ! -f "$root/build/engine/AcuteRHEngine.dll" ]; then
  make -s -C "$root/stubs/AcuteRHEngine" >&2
  make -s -C "$root/stubs/AcuteExe" >&2
  make -s -C "$root/stubs/NestUI" >&2
  dotnet build "$root/Acute.slnx" -v q -nologo >&2
fi
export ACUTERH_DIR="$root/build/engine"
export LD_LIBRARY_PATH="$ACUTERH_DIR${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_IOMAP=all
# The code's Windows folders (C:\Acute\...) resolve under the working folder, build/run, and so
# does the user's home (its Desktop, Mono's registry).
"$root/stubs/Rhino/workdir.sh" "$root/build/run" && cd "$root/build/run"
# --share PORT: the share service stand-in runs beside the host on 127.0.0.1:PORT (uploads under
# build/run/shares) and ends with it; ShareModel is pointed at it.
if [ "$1" = "--share" ]; then
  export ACUTE_SHARE_API="http://127.0.0.1:$2/api"
  mono "$root/build/ShareServer/bin/Debug/net48/ShareServer.exe" "$2" "$root/build/run/shares" --owner $$ >&2 &
fi
export HOME="$root/build/run/home"
# WinForms (the clipboard) needs a display: a virtual one when there is none.
if [ -z "$DISPLAY" ]; then exec xvfb-run -a mono "$host" "$plugin"; fi
exec mono "$host" "$plugin"
