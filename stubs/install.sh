#!/usr/bin/env bash
# Puts every stand-in of stubs/ where the program's own searches find it (see README).
# Usage: stubs/install.sh APP_OUTPUT_DIR   (run as root: it writes to /usr/local)
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
app="${1:?app output dir}"
"$here/vgmstream-cli/install.sh"
"$here/wwise/install.sh" >/dev/null
bash "$here/xinput/build.sh" "$app"
"$here/yt-dlp/install.sh" "$app"
mkdir -p "$HOME/.config" "$HOME/.local/share"
