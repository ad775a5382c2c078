#!/usr/bin/env bash
# The start: makes a NOM file from stubs/nom.sql and the sample rows (or NOM_ROWS), points the settings at
# the sample map, tree and item files (unless TRANSLATORS_SYSTEM_DIR or OPC_SERVERS_DIR are set), and runs
# the host example with the arguments given, or with sample ones.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
sample="$root/examples/sample"
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
sqlite3 "$work/nom.db" < "$root/stubs/nom.sql"
sqlite3 "$work/nom.db" < "${NOM_ROWS:-$sample/nom-rows.sql}"
mkdir "$work/user"
export NOM_CONNECTION_STRING="Data Source=$work/nom.db"
export TRANSLATORS_SYSTEM_DIR="${TRANSLATORS_SYSTEM_DIR:-$sample}"
export TRANSLATORS_USER_DIR="${TRANSLATORS_USER_DIR:-$work/user}"
export OPC_SERVERS_DIR="${OPC_SERVERS_DIR:-$sample}"
if [ $# -eq 0 ]; then
	set -- SampleSite Meter1 28672:21 28672:20 28673:21 28674:21 28675:21 100:21 101:21 9999:21
fi
dotnet run --project "$root/examples/HostExample" -- "$@"
