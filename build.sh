#!/bin/sh
# Installs what is missing, builds Eclectic and its stand-ins, then: "test" runs all tests.
set -e
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v xauth >/dev/null || ! command -v gcc >/dev/null; then
    apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete xvfb xauth gcc
fi
dotnet build tests
case "$1" in
test)
    # a HOME and a registry of the tests' own, so that the user's pages and keys are left alone
    home=$(mktemp -d)
    xvfb-run -a dotnet test tests --no-build -e MONO_IOMAP=all -e HOME="$home" -e MONO_REGISTRY_PATH="$home/registry"
    ;;
esac
