#!/usr/bin/env bash
# The one command that builds and tests: restore and build the solution, then run the tests
# inside a network namespace of their own, whose only interface is its loopback with a private
# address on it, so that nothing the tests send (TLS, HTTPS, mDNS) can leave this machine.
# Needs root (ip netns). Arguments are passed on to `dotnet test`.
set -euo pipefail
cd "$(dirname "$0")"
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1 DOTNET_SKIP_FIRST_TIME_EXPERIENCE=1

dotnet restore ClipboardItda.sln
dotnet build ClipboardItda.sln --no-restore -c Release

namespace="clipboard-itda-test-$$-$RANDOM"
ip netns add "$namespace"
trap 'ip netns delete "$namespace" 2>/dev/null || true' EXIT
ip -n "$namespace" link set lo up
ip -n "$namespace" link set lo multicast on
ip -n "$namespace" address add 10.213.0.1/24 dev lo
ip -n "$namespace" route add 224.0.0.0/4 dev lo

# The tests read the address from here and name none themselves.
export CLIPBOARD_ITDA_TEST_HOST=10.213.0.1
ip netns exec "$namespace" dotnet test ClipboardItda.sln --no-build -c Release "$@"
