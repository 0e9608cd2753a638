#!/usr/bin/env bash
# Builds both programs, then runs the built-in checks (--self-test, --updater-test, --ui-test)
# under Xvfb, each with fresh settings and update folders, and prints their results files;
# then the two picture modes.
set -u
cd "$(dirname "$0")"
dotnet build WelsaVio.Splitter/WelsaVio.Splitter.csproj -c Release -nologo -v q || exit 1
exe="$PWD/WelsaVio.Splitter/bin/Release/net48/WelsaVio Splitter.exe"
work=$(mktemp -d)
passed=0
failed=0
for mode in self-test:TEST-RESULTS.txt updater-test:UPDATER-TEST-RESULTS.txt ui-test:UI-TEST-RESULTS.txt; do
  name=${mode%%:*}
  results=$work/$name/out/${mode#*:}
  mkdir -p "$work/$name/settings" "$work/$name/updates"
  WELSAVIO_SETTINGS_DIR="$work/$name/settings" WELSAVIO_UPDATES_DIR="$work/$name/updates" \
    xvfb-run -a mono "$exe" "--$name" "$work/$name/out"
  code=$?
  echo "== --$name: exit $code"
  cat "$results" 2>/dev/null || cat "${TMPDIR:-/tmp}/WelsaVio-startup-error.txt"
  # The results files start with a UTF-8 byte order mark.
  passed=$((passed + $(sed 's/^\xEF\xBB\xBF//' "$results" 2>/dev/null | grep -c '^PASS:')))
  [ "$code" -eq 0 ] || failed=$((failed + 1))
done
for mode in render-preview render-updates; do
  if xvfb-run -a mono "$exe" "--$mode" "$work/$mode.png" && [ -s "$work/$mode.png" ]; then
    echo "PASS: --$mode writes its picture"; passed=$((passed + 1))
  else
    echo "FAIL: --$mode"; failed=$((failed + 1))
  fi
done
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
