#!/bin/sh
# Builds the Windows API stand-in (user32.dll, ole32.dll) as libuser32.so and libole32.so, the names Mono probes for
# [DllImport("user32.dll")] and [DllImport("ole32.dll")] on the LD_LIBRARY_PATH. Usage: build.sh [output folder]
set -e
here=$(cd "$(dirname "$0")" && pwd)
out=${1:-$here/out}
mkdir -p "$out"
# nodelete: Mono unloads native libraries at shutdown, while the keyboard thread of user32 may still run.
gcc -shared -fPIC -O2 -Wall -Wextra -Wl,-z,nodelete -o "$out/libuser32.so" "$here/user32.c" -lX11 -lpthread
gcc -shared -fPIC -O2 -Wall -Wextra -o "$out/libole32.so" "$here/ole32.c"
