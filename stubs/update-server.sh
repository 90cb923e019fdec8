#!/usr/bin/env bash
# Stand-in for the maker's update server. Publishes into stubs/out/www a game package (stubs/package
# plus the client stand-in as sciw.exe), manifest.json, the installer stand-in and launcher.json, every
# value computed from the files, then serves them over HTTP at the URLs that src/App.config names.
# launcher.json carries the built launcher's own version; --newer-launcher offers a newer one.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out="$here/out"
launcher="$here/../src/bin/Debug/net48/ObvirexLauncher.exe"
mkdir -p "$out/www"
# Rebuilt only when its source changes, so that the package and its sha256 stay the same between starts.
[ "$out/StandIn.exe" -nt "$here/StandIn.cs" ] || mcs -nologo -out:"$out/StandIn.exe" "$here/StandIn.cs"
version=$(ikdasm "$launcher" | sed -n '/^\.assembly ObvirexLauncher/,/^}/s/^ *\.ver //p' | tr : .)

exec python3 - "$here" "$out" "$version" "${1:-}" <<'PY'
import datetime, functools, hashlib, http.server, json, os, shutil, sys, urllib.parse, zipfile
import xml.etree.ElementTree as E

here, out, version, switch = sys.argv[1:5]
www = os.path.join(out, "www")
cfg = E.parse(os.path.join(here, "..", "src", "App.config"))
setting = lambda key: cfg.find('.//add[@key="%s"]' % key).get("value")
manifest_url = setting("ManifestUrl")
# Bound before anything is published: once launcher.json is there, the server takes connections.
where = urllib.parse.urlparse(manifest_url)
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=www)
server = http.server.ThreadingHTTPServer((where.hostname, where.port), handler)

def describe(path, url_key, url):
    data = open(path, "rb").read()
    return {"sha256": hashlib.sha256(data).hexdigest(), "size": len(data), url_key: url,
            "releaseDate": datetime.date.fromtimestamp(os.path.getmtime(path)).isoformat()}

def publish(name, manifest):
    with open(os.path.join(www, name), "w") as f:
        json.dump(manifest, f, indent=2)
    print(name, json.dumps(manifest), file=sys.stderr)

# Fixed entry times keep the zip, and so its sha256, the same while its files are.
package = os.path.join(here, "package")
files = [(os.path.join(d, n), os.path.relpath(os.path.join(d, n), package).replace(os.sep, "/"))
         for d, _, names in os.walk(package) for n in names]
files.append((os.path.join(out, "StandIn.exe"), "sciw.exe"))
game = os.path.join(www, "game.zip")
with zipfile.ZipFile(game, "w", zipfile.ZIP_DEFLATED) as z:
    for path, name in sorted(files, key=lambda f: f[1]):
        z.writestr(zipfile.ZipInfo(name, (1980, 1, 1, 0, 0, 0)), open(path, "rb").read(), zipfile.ZIP_DEFLATED)
m = describe(game, "zipUrl", urllib.parse.urljoin(manifest_url, "game.zip"))
m["version"] = m["sha256"][:12]
publish("manifest.json", m)

installer = os.path.join(www, "ObvirexLauncherSetup.exe")
shutil.copyfile(os.path.join(out, "StandIn.exe"), installer)
parts = version.split(".")
if switch == "--newer-launcher":
    parts[2] = str(int(parts[2]) + 1)
m = describe(installer, "installerUrl", urllib.parse.urljoin(setting("LauncherManifestUrl"), "ObvirexLauncherSetup.exe"))
m["version"] = ".".join(parts)
publish("launcher.json", m)

print("Serving", www, "at", manifest_url, file=sys.stderr, flush=True)
server.serve_forever()
PY
