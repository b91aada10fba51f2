#!/usr/bin/env bash
# Builds, tests and starts the project on Debian with the .NET SDK, Mono and Xvfb:
#   ./run.sh test              build everything and run all tests
#   ./run.sh start             start AirconsoleConnectLE with the stand-ins (see README)
#   ./run.sh example [FILTER]  run the SDK's example
set -euo pipefail
cd "$(dirname "$0")"

# Debian's packages the project needs, installed when missing
need() {
    local missing=()
    [ -e /usr/lib/mono/4.5/System.Windows.Forms.dll ] && command -v mono >/dev/null || missing+=(mono-complete)
    command -v xvfb-run >/dev/null && command -v xauth >/dev/null || missing+=(xvfb xauth)
    command -v gcc >/dev/null || missing+=(gcc libc6-dev)
    command -v pgrep >/dev/null || missing+=(procps)
    if [ ${#missing[@]} -gt 0 ]; then
        local sudo=""
        [ "$(id -u)" = 0 ] || sudo=sudo
        $sudo apt-get update -q
        DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -q "${missing[@]}"
    fi
}

# The program's backslash paths (com0com's tools) under Mono
export MONO_IOMAP=all

case "${1:-}" in
test)
    need
    dotnet build Airconsole.sln
    status=0
    xvfb-run -a dotnet test Airconsole.sln --no-build 2>&1 | tee /tmp/airconsole-test.log || status=$?
    passed=$(grep -o 'Passed: *[0-9]*' /tmp/airconsole-test.log | tail -1 | grep -o '[0-9]*' || echo 0)
    failed=$(grep -o 'Failed: *[0-9]*' /tmp/airconsole-test.log | tail -1 | grep -o '[0-9]*' || echo 0)
    echo "tests: $passed passed, $failed failed"
    exit $status
    ;;
start)
    need
    dotnet build Airconsole.sln
    # com0com's installer records where its tools are
    mono stubs/com0com/bin/setupc.exe register
    export AIRCONSOLE_STANDIN_ADAPTERS="${AIRCONSOLE_STANDIN_ADAPTERS-Airconsole-1:1,Airconsole-2:2}"
    echo "Adapters in range: $AIRCONSOLE_STANDIN_ADAPTERS"
    echo "The A end of pair 0, for a terminal program while connected: ${COM0COM_STANDIN_DIR:-/tmp}/CNCA0"
    exe=AirconsoleConnectLE/bin/Debug/net48/AirconsoleConnectLE.exe
    if [ -n "${DISPLAY:-}" ]; then
        mono "$exe"
    else
        xvfb-run -a mono "$exe"
    fi
    ;;
example)
    need
    dotnet build AirconsoleExample/Example.csproj
    shift
    AIRCONSOLE_STANDIN_ADAPTERS="${AIRCONSOLE_STANDIN_ADAPTERS-Airconsole-1:1,Airconsole-2:2}" \
        mono AirconsoleExample/bin/Debug/net48/Example.exe "$@"
    ;;
*)
    echo "usage: ./run.sh test | start | example [FILTER]" >&2
    exit 2
    ;;
esac
