#!/usr/bin/env bash
# Stand-in for the host machine's install folder C:\Acute\Rhino\ini, in the working folder given
# as $1 (build/run). Under Mono the code's path "C:\Acute\Rhino\ini" is made as one folder of that
# literal name, while file access maps it to C:/Acute/Rhino/ini: a link joins the two. Also the
# user's home with its Desktop, home/Desktop.
set -e
d="$1"
mkdir -p "$d/home/Desktop" "$d/C:\\Acute\\Rhino\\ini" "$d/C:/Acute/Rhino"
[ -e "$d/C:/Acute/Rhino/ini" ] || ln -s "../../../C:\\Acute\\Rhino\\ini" "$d/C:/Acute/Rhino/ini"
