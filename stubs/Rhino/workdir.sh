#!/usr/bin/env bash
# Stand-in for the host machine's install folder C:\Acute\Rhino\ini, in the working folder given
# as $1 (build/run). Under Mono the code's path "C:\Acute\Rhino\ini" is made as one folder of that
# literal name, while file access maps it to C:/Acute/Rhino/ini: a link joins the two. Also the
# user's home with its Desktop, home/Desktop, and the setting C:\Acute\Rhino\share_api.txt that points
# ShareModel at the share service stand-in on this machine (127.0.0.1:39200, `./start.sh --share
# 39200`) instead of the service address in the code.
set -e
d="$1"
mkdir -p "$d/home/Desktop" "$d/C:\\Acute\\Rhino\\ini" "$d/C:/Acute/Rhino"
[ -e "$d/C:/Acute/Rhino/ini" ] || ln -s "../../../C:\\Acute\\Rhino\\ini" "$d/C:/Acute/Rhino/ini"
[ -e "$d/C:\\Acute\\Rhino\\share_api.txt" ] || echo "http://127.0.0.1:39200/api" > "$d/C:\\Acute\\Rhino\\share_api.txt"
