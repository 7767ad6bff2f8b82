#!/usr/bin/env bash
# Builds and starts the site, runs the tests in tests/ against it, stops the site and exits with the tests' status.
set -e
cd "$(dirname "$0")"
dotnet build src
export SITE_OUTPUT="$PWD/src/obj/site.log"
./run.sh > "$SITE_OUTPUT" 2>&1 &
site=$!
trap 'status=$?; kill $site; wait $site || true; exit $status' EXIT
for i in $(seq 60); do
  curl -sf -o /dev/null http://127.0.0.1:8080/Api/Download.ashx && break
  sleep 1
done
dotnet test tests
