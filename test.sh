#!/bin/sh
# Builds every part, stub and test project, then runs each test assembly under Mono with
# xunit.runner.console, started through the copy of mono-sgen in its output folder.
cd "$(dirname "$0")" || exit 1
export MONO_IOMAP=all
dotnet build Program.sln -c Release -nologo -clp:ErrorsOnly || exit 1
status=0
for dll in tests/*/bin/Release/*.Tests.dll; do
    dir=$(dirname "$dll")
    echo "== $(basename "$dll")"
    (cd "$dir" && xvfb-run -a ./mono-sgen xunit.console.exe "$(basename "$dll")" -parallel none) || status=1
done
exit $status
