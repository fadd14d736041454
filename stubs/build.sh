#!/bin/sh
# Builds the stand-ins into stubs/out/: san-layer1/ (san-layer1.exe + dlls), pilot/ (pilot.dll), libcrypt32.so.
set -e
cd "$(dirname "$0")/.."
out=stubs/out
dotnet build stubs/san-layer1 -c Release -o "$out/san-layer1" -nologo -v q
dotnet build stubs/pilot -c Release -o "$out/pilot" -nologo -v q
if [ -f stubs/dpapi/crypt32.c ]; then
  gcc -shared -fPIC -O2 -o "$out/libcrypt32.so" stubs/dpapi/crypt32.c -lcrypto
fi
