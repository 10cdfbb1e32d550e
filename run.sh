#!/usr/bin/env bash
# Installs what the project needs on Debian (as root), then builds and runs it in a 32-bit Mono.
#   bash run.sh test                     builds everything and runs the tests
#   bash run.sh example [ARGUMENTS...]   builds and starts the example host
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v mono >/dev/null || ! command -v i686-linux-gnu-gcc >/dev/null || ! dpkg -s libgssapi-krb5-2:i386 >/dev/null 2>&1; then
  dpkg --add-architecture i386
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q mono-runtime mono-devel libc6:i386 libgssapi-krb5-2:i386 gcc-i686-linux-gnu
fi

# The 32-bit Mono: its runtime beside the build, a config that points at its libraries, and a
# `mono` first on PATH that starts it.
mono32=$PWD/.mono32
if [ ! -x "$mono32/bin/mono" ]; then
  rm -rf "$mono32" && mkdir -p "$mono32/bin" "$mono32/debs"
  (cd "$mono32/debs" && apt-get download mono-runtime-sgen:i386 mono-runtime-common:i386)
  for deb in "$mono32"/debs/*.deb; do dpkg -x "$deb" "$mono32"; done
  sed "s|\$mono_libdir|$mono32/usr/lib|g" /etc/mono/config > "$mono32/config"
  printf '#!/bin/sh\nexec "%s/usr/bin/mono-sgen" "$@"\n' "$mono32" > "$mono32/bin/mono"
  chmod +x "$mono32/bin/mono"
fi
export PATH=$mono32/bin:$PATH MONO_CONFIG=$mono32/config DOTNET_CLI_TELEMETRY_OPTOUT=1

case "${1:-}" in
  test)
    dotnet test tests/Module1.Tests.csproj --logger "console;verbosity=normal"
    ;;
  example)
    shift
    built=$(dotnet build example/Example.csproj -v quiet -nologo 2>&1) || { echo "$built"; exit 1; }
    mono example/bin/Debug/net48/Example.exe "$@"
    ;;
  *)
    echo "usage: bash run.sh test | bash run.sh example [ARGUMENTS...]" >&2
    exit 2
    ;;
esac
