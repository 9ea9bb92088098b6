#!/usr/bin/env bash
# Builds everything (the web root lands in out/web) and runs the tests under Mono; the tests start
# the program through run.sh on free 127.0.0.1 ports.
set -e
cd "$(dirname "$0")"
dotnet build PelneLia.slnx -nologo -v q
runner=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
set +e
mono "$runner" out/tests/PelneLia.Tests.dll -noshadow -parallel none | tee out/tests/results.txt
rc=${PIPESTATUS[0]}
set -e
awk '/Total: /{gsub(",", ""); for (i = 1; i < NF; i++) v[$i] = $(i + 1); printf "%d passed, %d failed\n", v["Total:"] - v["Failed:"] - v["Errors:"] - v["Skipped:"], v["Failed:"] + v["Errors:"]}' out/tests/results.txt
exit $rc
