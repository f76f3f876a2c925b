#!/usr/bin/env bash
# Builds and tests the whole project: installs what this machine lacks, builds All.sln,
# starts the stand-ins the tests need, runs `dotnet test All.sln` and stops what it started.
# Last line: "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1 DOTNET_SKIP_FIRST_TIME_EXPERIENCE=1
export MONO_IOMAP=all
export PATH="$ROOT/.tools:$PATH"

# --- install what is missing (quiet when all is there)
PACKAGES="mono-complete xvfb xauth gcc libc6-dev openssh-server sip-tester openssl iproute2 python3"
missing=""
for p in $PACKAGES; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
	echo "installing:$missing"
	apt-get update -qq >/dev/null && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null || exit 1
fi
if [ ! -x .tools/pwsh ]; then
	dotnet tool install PowerShell --version 7.6.10 --tool-path .tools >/dev/null || exit 1
fi

# --- build
# (foamcswrapper.csproj builds the native FOAM stand-in, stubs/foam, with gcc first)
dotnet build All.sln -nologo -v q -clp:ErrorsOnly || exit 1

# --- stand-ins the tests need, stopped again on exit
cleanup() { :; stubs/box/stop >/dev/null 2>&1; kill "${UPDATESERVER_PID:-}" 2>/dev/null; [ -n "${UPDATESERVER_ROOT:-}" ] && rm -rf "${UPDATESERVER_ROOT%/srv}"; }
trap cleanup EXIT
stubs/box/start || exit 1
# web update: stubs/UpdateServer on WebUpdateLib's setting (127.0.0.1:8731), one folder per application under $UPDATESERVER_ROOT
export UPDATESERVER_ROOT="$(mktemp -d)/srv"; mkdir -p "$UPDATESERVER_ROOT"
dotnet stubs/UpdateServer/bin/Debug/net10.0/UpdateServer.dll "$UPDATESERVER_ROOT" 8731 >/dev/null 2>&1 & UPDATESERVER_PID=$!
for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/8731) 2>/dev/null && break; sleep 0.2; done

# --- test
log=$(mktemp)
dotnet test All.sln --no-build -nologo 2>&1 | tee "$log"
rc=${PIPESTATUS[0]}
passed=$(grep -oE 'Passed: +[0-9]+' "$log" | awk '{s+=$2} END {print s+0}')
failed=$(grep -oE 'Failed: +[0-9]+' "$log" | awk '{s+=$2} END {print s+0}')
rm -f "$log"
echo "${passed:-0} passed, ${failed:-0} failed"
[ "$rc" -eq 0 ] && [ "${failed:-0}" -eq 0 ]
