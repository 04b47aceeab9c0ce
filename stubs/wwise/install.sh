#!/usr/bin/env bash
# Installs the WwiseConsole and wine stand-ins where WwiseConverterService looks:
#   <PARENT>/Wwise <VERSION>/Authoring/x64/Release/bin/WwiseConsole.exe   (the version comes from the folder name)
#   <WINE_DIR>/wine                                                         (default /usr/local/bin, a path FindSystemWine checks)
# Usage: stubs/wwise/install.sh [PARENT] [WINE_DIR]
# PARENT defaults to ~/Audiokinetic, which the app's own scan finds with no setting; otherwise set
# WwiseRootPath in Settings or WWISEROOT to "<PARENT>/Wwise <VERSION>".
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
parent="${1:-$HOME/Audiokinetic}"
wine_dir="${2:-/usr/local/bin}"
root="$parent/Wwise ${WWISE_STUB_VERSION:-2023.1.7.8889}"
mkdir -p "$root/Authoring/x64/Release/bin" "$wine_dir"
install -m 755 "$here/WwiseConsole.exe" "$root/Authoring/x64/Release/bin/WwiseConsole.exe"
install -m 755 "$here/wine" "$wine_dir/wine"
echo "WWISEROOT=$root"
