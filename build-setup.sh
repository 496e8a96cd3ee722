#!/usr/bin/env bash
# The setup build: the launcher CodeVROOM.exe and the stand-in bundle go to out/app, are packed
# into Application.tgz (a gzip'd tar) and uninstall.gz, and CodeVROOM.exe is built again with both
# embedded as the setup, in out/setup.
set -euo pipefail
cd "$(dirname "$0")"
rm -rf out
dotnet build src/SyreRix.csproj -c Release -o out/app
dotnet build stubs/MelriLorBundle/MelriLorBundle.csproj -c Release -o out/app
mkdir -p out/payload
tar czf out/payload/Application.tgz -C out/app CodeVROOM.exe MelriLorBundle.dll
gzip -c out/app/CodeVROOM.exe > out/payload/uninstall.gz
dotnet build src/SyreRix.csproj -c Release -o out/setup -p:SetupPayloadDir="$PWD/out/payload"
