#!/bin/sh
# Stand-in for the launcher's installer (setup.exe). It takes the installer's switches and installs
# the launcher carried in base64 after the __PAYLOAD__ line under the launcher's exe name in the /DIR=
# folder. Publish-Feed.ps1 appends that payload.
dir=
for argument in "$@"; do case "$argument" in /DIR=*) dir=${argument#/DIR=} ;; esac; done
[ -n "$dir" ] || { echo "No /DIR= folder was given." >&2; exit 2; }
mkdir -p "$dir" && sed '1,/^__PAYLOAD__$/d' "$0" | base64 -d > "$dir/AionForeverLauncher.exe.tmp" &&
    mv "$dir/AionForeverLauncher.exe.tmp" "$dir/AionForeverLauncher.exe"
exit $?
__PAYLOAD__
