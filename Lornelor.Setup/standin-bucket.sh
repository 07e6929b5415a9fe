#!/usr/bin/env bash
# Lays out a stand-in for LORNELOR's public download bucket in a folder, to be served with
#   python3 -m http.server 8765 --bind 127.0.0.1 --directory <folder>
# and named to the setup program with LORNELOR_PUBLIC_FILES_URL=http://127.0.0.1:8765/
# It holds the release manifest, its package and the WHT rate card. Their .sig files are made
# with a throwaway key, not LORNELOR's, so the setup window and the rate-card check refuse them.
# Usage: bash Lornelor.Setup/standin-bucket.sh <folder> [version]
set -euo pipefail
root="${1:?folder}"
version="${2:-1.0.0}"
updates="$root/updates/windows-cloud"
mkdir -p "$updates" "$root/config" "$root/.key"

package="updates/windows-cloud/LORNELOR-$version-win-x64.zip"
python3 - "$root/$package" "$version" <<'PY'
import sys, zipfile
with zipfile.ZipFile(sys.argv[1], "w") as z:
    z.writestr("LORNELOR.exe", "stand-in LORNELOR Business " + sys.argv[2] + "\n")
PY
sha="$(sha256sum "$root/$package" | cut -d' ' -f1)"
cat > "$updates/releases.json" <<JSON
{ "line": "test", "version": "$version", "packageKey": "$package", "packageSha256": "$sha" }
JSON
cat > "$root/config/wht-rate-card.json" <<'JSON'
{ "title": "Stand-in rate card", "effectiveFrom": "2099-07-01",
  "sections": [ { "code": "153(1)(a)", "name": "Goods", "atlRate": 4.5, "nonAtlRate": 9 } ] }
JSON

# ECDSA P-256 over SHA-256, r and s as 32 bytes each (IEEE P1363), base64, as ReleaseSignature reads.
openssl ecparam -name prime256v1 -genkey -noout -out "$root/.key/throwaway.pem"
for file in "$updates/releases.json" "$root/config/wht-rate-card.json"; do
  openssl dgst -sha256 -sign "$root/.key/throwaway.pem" "$file" | python3 -c '
import base64, sys
der = sys.stdin.buffer.read()
i = 2 + (der[1] & 0x7f if der[1] & 0x80 else 0)
parts = []
for _ in range(2):
    n = der[i + 1]; parts.append(int.from_bytes(der[i + 2:i + 2 + n], "big")); i += 2 + n
print(base64.b64encode(b"".join(p.to_bytes(32, "big") for p in parts)).decode())' > "$file.sig"
done
echo "stand-in bucket ready in $root"
