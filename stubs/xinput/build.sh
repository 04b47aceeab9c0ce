#!/usr/bin/env bash
# Builds the xinput1_4.dll stand-in (xinput.c) as libxinput1_4.dll.so, the name .NET's
# DllImport("xinput1_4.dll") loads on Linux from the app folder or LD_LIBRARY_PATH.
# Usage: stubs/xinput/build.sh OUTDIR...   (e.g. the app's and the tests' output folders)
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
for out in "$@"; do
  mkdir -p "$out"
  cc -shared -fPIC -O2 -o "$out/libxinput1_4.dll.so" "$here/xinput.c"
done
