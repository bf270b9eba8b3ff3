#!/usr/bin/env bash
# Builds the builder payload stand-in (armrecomp.exe, toolchain/bin/gcc.exe and the runtime src/)
# and zips it into <output>/builder/builder.zip for each output folder given.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
stage="$(mktemp -d)"
trap 'rm -rf "$stage"' EXIT
mkdir -p "$stage/toolchain/bin"
mcs -nologo -out:"$stage/armrecomp.exe" "$here/armrecomp.cs"
mcs -nologo -out:"$stage/toolchain/bin/gcc.exe" "$here/gcc.cs"
cp -r "$here/src" "$stage/src"
for out in "$@"; do
    mkdir -p "$out/builder"
    rm -f "$out/builder/builder.zip"
    (cd "$stage" && zip -qr - .) > "$out/builder/builder.zip"
done
