#!/usr/bin/env bash
# Builds the native test data with Debian's mingw-w64 (gcc-mingw-w64-x86-64): small PE files whose
# resources are what the tests read and patch. The built files are kept in the repository, beside
# native/ext.exe.manifest, the external manifest of ext.exe.
set -e
cd "$(dirname "$0")"
CC=x86_64-w64-mingw32-gcc
RC=x86_64-w64-mingw32-windres
mkdir -p native/sub
exe() { $CC -nostdlib -s -e mainCRTStartup -o "native/$1" app.c ${2:+$2}; }
dll() { $RC "$1.rc" -O coff -o "$1.res"; $CC -nostdlib -s -shared -e DllMainCRTStartup -o "native/$2$1.dll" comlib.c "$1.res"; rm "$1.res"; }
$RC app.rc -O coff -o app.res
exe app.exe app.res
rm app.res
exe bare.exe
exe ext.exe
dll ComLibA
dll ComLibB sub/
dll ComLibC
$CC -nostdlib -s -shared -e DllMainCRTStartup -o native/Plain.dll comlib.c
# the managed COM DLL, with the .NET SDK
dotnet build managed/ManagedCom.csproj -c Release -o managed/bin >/dev/null
cp managed/bin/ManagedCom.dll managed/
rm -r managed/bin managed/obj
