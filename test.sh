#!/usr/bin/env bash
# Builds the stand-ins and the service, and runs the tests under Mono on a registry of their own.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -o stubs/win32/libwin32.so stubs/win32/win32.c
ln -sf libwin32.so stubs/win32/libwtsapi32.so
ln -sf libwin32.so stubs/win32/libadvapi32.so
mcs -out:stubs/tools/reg.exe stubs/tools/Reg.cs
dotnet build tests
runner=~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
home=$(mktemp -d)
HOME=$home MONO_REGISTRY_PATH=$home/registry PATH=$PWD/stubs/tools:$PATH MONO_IOMAP=all \
  LD_PRELOAD=$PWD/stubs/win32/libwin32.so LD_LIBRARY_PATH=$PWD/stubs/win32 \
  mono "$runner" tests/bin/Debug/net48/DriverMFT_RegistrySettingService.Tests.dll -noshadow
