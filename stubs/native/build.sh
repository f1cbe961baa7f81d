#!/bin/sh
# Builds the native stand-ins (kernel32.c, winmm.c) into <repo>/out/native/.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
out="$here/../../out/native"
mkdir -p "$out"
for name in kernel32 winmm; do
    gcc -shared -fPIC -O2 -pthread -Wall -o "$out/lib$name.so" "$here/$name.c"
done
echo "built $(cd "$out" && pwd)/libkernel32.so and libwinmm.so"
