#!/bin/sh
# Builds the user32 stand-in and a Mono config that maps user32.dll to it (the system's config
# with one dllmap added); MONO_CONFIG points Mono at that config in the run and the tests.
set -e
here=$(cd "$(dirname "$0")" && pwd)
gcc -shared -fPIC -O2 -o "$here/libuser32.so" "$here/user32.c" -lpthread
sed "s#</configuration>#\t<dllmap dll=\"user32.dll\" target=\"$here/libuser32.so\" os=\"!windows\"/>\n</configuration>#" /etc/mono/config > "$here/mono.config"
