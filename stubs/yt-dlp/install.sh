#!/usr/bin/env bash
# Installs the yt-dlp stand-in where YouTubeLookupService looks first: <app>/yt-dlp/yt-dlp.
# Usage: stubs/yt-dlp/install.sh APP_OUTPUT_DIR [VIDEOS_DIR]
# VIDEOS_DIR (linked as <app>/yt-dlp/videos) holds the videos it serves; $SF_YTDLP_VIDEOS overrides it.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
mkdir -p "$1/yt-dlp"
install -m 755 "$here/yt-dlp" "$1/yt-dlp/yt-dlp"
if [ $# -ge 2 ]; then ln -sfn "$(cd "$2" && pwd)" "$1/yt-dlp/videos"; fi
