#!/usr/bin/env bash
# Makes the update stand-in's content: builds FlightMSFS as VERSION, zips the build into
# www/update.zip and writes www/version.json (version, downloadUrl, sha256) for that port.
# Usage: make-package.sh VERSION [PORT]
set -euo pipefail
version="$1"
port="${2:-8766}"
here=$(cd "$(dirname "$0")" && pwd)
build=$(mktemp -d)
dotnet build "$here/../../src/FlightMSFS.csproj" -nologo -v q -p:Version="$version" -o "$build" >&2
mkdir -p "$here/www"
rm -f "$here/www/update.zip"
(cd "$build" && python3 -m zipfile -c "$here/www/update.zip" .)
rm -rf "$build"
sha=$(sha256sum "$here/www/update.zip" | cut -d' ' -f1)
cat > "$here/www/version.json" <<JSON
{ "version": "$version", "downloadUrl": "https://localhost:$port/update.zip", "sha256": "$sha", "notes": "Update stand-in package" }
JSON
echo "$here/www/version.json"
