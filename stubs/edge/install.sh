#!/bin/sh
# Puts the Edge stand-in where KyoceraBrowser.EdgePath looks under Mono (LocalApplicationData).
d="${XDG_DATA_HOME:-$HOME/.local/share}/Microsoft/Edge/Application"
mkdir -p "$d" && install -m 755 "$(dirname "$0")/msedge.exe" "$d/msedge.exe"
