#!/usr/bin/env bash
# Stand-in for the Genesis update server: builds the launcher stand-in, packs it into
# launcher.zip, writes manifest.json for it and serves both on 127.0.0.1 until stopped.
# Usage: stubs/update-server.sh VERSION [PORT]   (PORT 8765 by default)
set -e
version=${1:?usage: update-server.sh VERSION [PORT]}
port=${2:-8765}
here=$(cd "$(dirname "$0")" && pwd)
site="$here/site"

dotnet build "$here/GenesisClient/GenesisClient.csproj" >&2
rm -rf "$site" && mkdir -p "$site"
python3 - "$here/GenesisClient/bin/Debug/net48/GenesisClient.exe" "$site" "$version" "$port" <<'PY'
import hashlib, json, sys, zipfile
exe, site, version, port = sys.argv[1:]
with zipfile.ZipFile(site + "/launcher.zip", "w") as z:
    z.write(exe, "GenesisClient.exe")
sha = hashlib.sha256(open(site + "/launcher.zip", "rb").read()).hexdigest()
json.dump({"version": version, "url": "http://127.0.0.1:%s/launcher.zip" % port,
           "sha256": sha, "exe": "GenesisClient.exe"}, open(site + "/manifest.json", "w"))
PY
echo "serving $site on http://127.0.0.1:$port/manifest.json" >&2
exec python3 -m http.server --bind 127.0.0.1 --directory "$site" "$port"
