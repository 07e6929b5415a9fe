#!/usr/bin/env bash
# Runs the built setup program under Mono: `--apply` on a request file must unzip a package into
# the install folder and write the update log. Needs mono (mono-devel) and xvfb-run.
# Usage: bash Lornelor.Setup/mono-smoke.sh [path to LORNELOR-Setup.exe]
set -euo pipefail
exe="${1:-$(dirname "$0")/bin/Release/net48/LORNELOR-Setup.exe}"
work="$(mktemp -d)"
trap 'rm -rf "$work"' EXIT

mkdir -p "$work/pkg"
echo "smoke $$" > "$work/pkg/LORNELOR.exe"
python3 -c "import sys, zipfile; z = zipfile.ZipFile(sys.argv[1], 'w'); z.write(sys.argv[2], 'LORNELOR.exe'); z.close()" \
  "$work/package.zip" "$work/pkg/LORNELOR.exe"
sha="$(sha256sum "$work/package.zip" | cut -d' ' -f1)"
cat > "$work/request.json" <<JSON
{ "packageZipPath": "$work/package.zip", "installDirectory": "$work/install",
  "restartExePath": "", "version": "0.0.0-smoke", "packageSha256": "$sha", "waitForProcessId": 0 }
JSON

HOME="$work/home" timeout 120 xvfb-run -a mono "$exe" --apply "$work/request.json"

cmp "$work/pkg/LORNELOR.exe" "$work/install/LORNELOR.exe"
grep -q "Installed 0.0.0-smoke into $work/install" "$work"/home/.local/share/LORNELOR/logs/update/update-*.txt
echo "setup --apply under Mono: ok"
