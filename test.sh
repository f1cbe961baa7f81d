#!/usr/bin/env bash
# Installs what is missing, builds everything, starts the server stand-in and runs the tests under
# Mono and Xvfb. Ends with the line "N passed, N failed". Overrides: OUT (build folder),
# RF4_HOST (the stand-in's loopback address), TESTS (test files, e.g. ApiTests.cs).
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
out=${OUT:-$root/out}; host=${RF4_HOST:-127.0.0.1}
source "$root/env.sh"
mkdir -p "$out"
dotnet build "$root/stubs/server/StandInServer.csproj" -nologo -v q -p:OutRoot="$out/" >"$out/build-server.log" || { cat "$out/build-server.log"; exit 1; }
dotnet build "$root/tests/RF4Tests.csproj" -nologo -v q -p:OutRoot="$out/" ${TESTS:+-p:TestFiles="$TESTS"} >"$out/build-tests.log" || { cat "$out/build-tests.log"; exit 1; }
export XDG_DATA_HOME="$out/test-data"; rm -rf "$XDG_DATA_HOME"; mkdir -p "$XDG_DATA_HOME/RF4Launcher"
start_server "$out" "$host" "$XDG_DATA_HOME/RF4Launcher/endpoints.json"
trap 'kill $server_pid 2>/dev/null || true' EXIT
export RF4_TEST_OUT="$out" RF4_HOST="$host"
set +e
# The runner sits beside the tests and keeps them in its own domain: Mono can hang unloading a second one.
runner=$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net472
cp "$runner"/xunit.console.exe* "$runner"/xunit.runner.*.dll "$out/RF4Tests/"
xvfb-run -a -s "-screen 0 1280x800x24" mono "$out/RF4Tests/xunit.console.exe" \
    "$out/RF4Tests/RF4Tests.dll" -noshadow -appdomains denied -parallel none -xml "$out/test-results.xml"
code=$?
set -e
python3 - "$out/test-results.xml" <<'PY'
import sys, xml.etree.ElementTree as t
a = t.parse(sys.argv[1]).getroot().find("assembly")
print("%s passed, %s failed" % (a.get("passed"), int(a.get("failed")) + int(a.get("errors", 0))))
PY
exit $code
