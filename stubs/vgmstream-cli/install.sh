#!/usr/bin/env bash
# Installs the vgmstream-cli stand-in where VgmStreamService looks (/usr/local/bin/vgmstream-cli):
# publishes it to $PREFIX/lib/vgmstream-cli and writes the $PREFIX/bin/vgmstream-cli launcher.
# Usage: stubs/vgmstream-cli/install.sh   (PREFIX defaults to /usr/local)
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
prefix="${PREFIX:-/usr/local}"
dotnet publish "$here/vgmstream-cli.csproj" -c Release -p:UseAppHost=false -o "$prefix/lib/vgmstream-cli" --nologo -v q
mkdir -p "$prefix/bin"
printf '#!/bin/sh\nexec dotnet "%s/lib/vgmstream-cli/vgmstream-cli.dll" "$@"\n' "$prefix" > "$prefix/bin/vgmstream-cli"
chmod 755 "$prefix/bin/vgmstream-cli"
