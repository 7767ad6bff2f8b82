#!/usr/bin/env bash
# Builds the site and serves it at http://127.0.0.1:8080/ until stopped (Ctrl-C or SIGTERM).
# The mails that the site sends are printed here by Python's debugging SMTP server.
set -e
cd "$(dirname "$0")"
dotnet build src
trap 'exit 0' INT TERM
trap 'kill $(jobs -p) 2>/dev/null; wait' EXIT
python3 -u -m smtpd -n -c DebuggingServer localhost:2525 &
fastcgi-mono-server4 --applications=/:"$PWD/src" --socket=tcp:127.0.0.1:9000 &
nginx -p "$PWD/" -c nginx.conf &
wait
