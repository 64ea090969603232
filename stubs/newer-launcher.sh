#!/usr/bin/env bash
# Puts a launcher build one version newer than src/ into release TAG of stubs/releases, with
# launcher.txt saying that the release needs it: what a developer does when a build needs a
# newer launcher. The build comes from a copy of src/ with the version raised by one.
set -euo pipefail
stubs="$(cd "$(dirname "$0")" && pwd)"
release="$stubs/releases/${1:?usage: newer-launcher.sh TAG}"
version=$(( $(sed -n 's/.*LauncherVersion = \([0-9]*\);.*/\1/p' "$stubs/../src/Misfire.Launcher/Core.cs") + 1 ))
copy="$(mktemp -d)"
trap 'rm -rf "$copy"' EXIT
cp -r "$stubs/../src" "$copy/"
rm -rf "$copy"/src/*/bin "$copy"/src/*/obj
sed -i "s/LauncherVersion = [0-9]*;/LauncherVersion = $version;/" "$copy/src/Misfire.Launcher/Core.cs"
dotnet build "$copy/src/Misfire.Launcher" -c Release -v quiet -nologo -o "$copy/out"
mkdir -p "$release"
cp "$copy/out/Misfire-Launcher.exe" "$release/"
echo "$version" > "$release/launcher.txt"
