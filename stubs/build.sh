#!/usr/bin/env bash
# Builds the WTS stand-in (wtsapi32.c) into stubs/bin under the three names that the service's
# DllImports load on Mono: libWtsapi32.so, libwtsapi32.so and libkernel32.so.
set -e
cd "$(dirname "$0")"
mkdir -p bin
gcc -shared -fPIC -O2 -Wall -o bin/libwtsapi32.so wtsapi32.c
cp bin/libwtsapi32.so bin/libWtsapi32.so
cp bin/libwtsapi32.so bin/libkernel32.so
