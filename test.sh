#!/usr/bin/env bash
# Builds and runs the tests here: prepares the machine, builds a newer version of the program for
# the update tests, starts Xvfb and the stand-in servers (on their own data in a temporary
# folder), and runs the xunit tests under Mono with a fresh home folder.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
bash "$root/stubs/microsoft/setup.sh"
work=$(mktemp -d)
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
dotnet build "$root/src/KalendarzOutlook.csproj" -c Release -nologo -v:q -clp:ErrorsOnly -p:Version=1.29.0.0 -o "$work/newer" \
  -p:IntermediateOutputPath="$work/obj/" -p:BuildProjectReferences=false   # leaves the 1.28 build alone
dotnet build "$root/tests/KalendarzOutlook.Tests/KalendarzOutlook.Tests.csproj" -c Release -nologo -v:q -clp:ErrorsOnly
mkdir -p "$work/updates" "$work/home"
echo '{"value":[]}' > "$work/events.json"
python3 "$root/stubs/microsoft/server.py" --quiet --events "$work/events.json" --updates "$work/updates" --page-size 2 &
server=$!
Xvfb :97 -screen 0 1600x1000x24 >/dev/null 2>&1 &
xvfb=$!
trap 'kill $server $xvfb 2>/dev/null; rm -rf "$work"' EXIT
sleep 2
export DISPLAY=:97 HOME="$work/home" KALENDARZ_EVENTS="$work/events.json" KALENDARZ_UPDATES="$work/updates" KALENDARZ_NEWER="$work/newer"
export LD_LIBRARY_PATH="$root/stubs/user32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" MONO_IOMAP=all
rc=0
# -noappdomain: unloading a test domain under Mono aborts the tests' UI thread and can hang at the end.
mono "$runner" "$root/tests/KalendarzOutlook.Tests/bin/Release/net48/KalendarzOutlook.Tests.dll" -noshadow -noappdomain -parallel none -xml "$work/results.xml" "$@" || rc=$?
[ -f "$work/results.xml" ] && python3 -c 'import sys, xml.etree.ElementTree as t; a = t.parse(sys.argv[1]).getroot().find("assembly"); print("tests: %s passed, %s failed" % (a.get("passed"), int(a.get("failed")) + int(a.get("errors"))))' "$work/results.xml"
exit $rc
