#!/usr/bin/env bash
# Stand-in for the maker's release pipeline: publishes the updater and the launcher into one package
# folder (the launcher's program also as DalneTec.Launcher.exe, the release's executable), then starts
# the stand-in backend (DalneTec.Server) on https://localhost:$PORT/ serving release $VERSION/$SEQUENCE.
set -euo pipefail
cd "$(dirname "$0")/.."
package=${PACKAGE:-package} port=${PORT:-5443} version=${VERSION:-1.0.0} sequence=${SEQUENCE:-1}
dotnet publish DalneTec.Updater -c Release -o "$package"
dotnet publish DalneTec.Launcher -c Release -o "$package"
cp "$package/DalneTec.Launcher" "$package/DalneTec.Launcher.exe"
exec dotnet run --project stubs/DalneTec.Server -c Release -- "$package" stubs/builds stubs/DalneTec.Server/data "$port" "$version" "$sequence"
