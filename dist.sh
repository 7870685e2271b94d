#!/bin/sh
# Lays out dist/ as the program's root: Start.exe, App/ (the published program, its apphost also
# named CybeRen.exe, the name the launcher starts), the stand-ins of stubs/ and the placement table.
set -e
cd "$(dirname "$0")"
rm -rf dist
dotnet build src/Start/Start.csproj -c Release -o dist/.start
cp dist/.start/Start.exe dist/.start/Start.exe.config dist/
rm -rf dist/.start
dotnet publish src/CybeRen/CybeRen.csproj -c Release -o dist/App
[ -f dist/App/CybeRen.exe ] || cp dist/App/CybeRen dist/App/CybeRen.exe
cp -R stubs/. dist/
mkdir -p dist/tests
cp tests/placement_cases.json dist/tests/
