#!/bin/sh
# Installs what is missing, builds Eclectic and its stand-ins and sets them up, then: "test" runs all tests;
# "start" installs Eclectic and opens the Eclectic page in the browser stand-in, which reads standard input.
set -e
cd "$(dirname "$0")"
exec 3>&1 1>&2 # only the tests and the browser print to standard output
dpkg -s mono-complete xvfb xauth gcc >/dev/null 2>&1 ||
    { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete xvfb xauth gcc; }
# the stand-ins of Windows' shell32.dll and of the Framework's regasm.exe (see README)
gcc -shared -fPIC -o /usr/local/lib/libshell32.so stubs/shell32/shell32.c && ldconfig
dotnet build stubs/regasm
cp stubs/regasm/bin/Debug/net48/regasm.exe /usr/lib/mono/4.5/regasm.exe
dotnet build tests
case "$1" in
test)
    # a HOME and a registry of the tests' own, so that the user's pages and keys are left alone
    home=$(mktemp -d)
    xvfb-run -a dotnet test tests --no-build -e MONO_IOMAP=all -e HOME="$home" -e MONO_REGISTRY_PATH="$home/registry" >&3
    ;;
start)
    export MONO_IOMAP=all
    install=$PWD/EclecticInstaller/bin/Debug/net48
    mono "$install/iexplore.exe" # with no address, the browser makes IE's keys and ends
    (cd "$install" && mono /usr/lib/mono/4.5/installutil.exe EclecticInstaller.exe) # it takes a path that starts with / for an option
    xvfb-run -a mono "$install/iexplore.exe" "file:///$install/eclectic.htm" >&3
    ;;
esac
