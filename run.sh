#!/bin/bash
# Builds the program and the stand-ins in stubs/, starts the stand-ins on this machine, then runs
# the tests ("./run.sh test") or the program ("./run.sh start"); the stand-ins are stopped by their
# process ids at the end. Starts Xvfb where there is no display.
set -eu
cd "$(dirname "$0")"
root=$PWD
work=$(mktemp -d)
pids=()
stop() {
	for pid in "${pids[@]}"; do kill "$pid" 2> /dev/null || true; done
	for pid in "${pids[@]}"; do while kill -0 "$pid" 2> /dev/null; do sleep 0.1; done; done
	rm -rf "$work" || true
}
trap stop EXIT

dotnet build src/adimport.csproj -nologo -v q
dotnet build stubs/sqlserver/sqlserver.csproj -nologo -v q
mkdir -p stubs/bin
cc -shared -fPIC -o stubs/bin/libadvapi32.so stubs/advapi32.c
mcs -nologo -out:stubs/bin/setreg.exe -r:System.Security stubs/setreg.cs
export LD_LIBRARY_PATH=$root/stubs/bin

wait_for() {
	for i in $(seq 100); do (exec 3<> "/dev/tcp/localhost/$1") 2> /dev/null && return; sleep 0.2; done
	echo "nothing answers on port $1" >&2; exit 1
}

# The directory, and where the program's Active Directory stand-in finds it.
pid=$(stubs/directory.sh "$work/dc")
pids+=("$pid")
export ADIMPORT_DOMAIN=corp.test ADIMPORT_GLOBAL_CATALOG=localhost:3268
wait_for 389; wait_for 3268

# SQL Server with the database "sam", on port 1433 so that the server name "localhost" reaches it.
export ADIMPORT_SQL_DATA=$work/sql
dotnet stubs/sqlserver/bin/Debug/net10.0/sqlserver.dll 1433 "$ADIMPORT_SQL_DATA" stubs/sqlserver/sam.sql &
pids+=($!)
wait_for 1433

# The service account: this machine's account that runs the program, stored as CORP\name; SqlClient
# builds its trusted login from the same line in NTLM_USER_FILE.
password=$(head -c 12 /dev/urandom | base64)
mono stubs/bin/setreg.exe "CORP\\$(id -un)" "$password"
echo "CORP:$(id -un):$password" > "$work/ntlm"
export NTLM_USER_FILE=$work/ntlm

if [ -z "${DISPLAY:-}" ]; then
	Xvfb -displayfd 3 -screen 0 1280x1024x24 3> "$work/display" > /dev/null 2>&1 &
	pids+=($!)
	while [ ! -s "$work/display" ]; do sleep 0.1; done
	export DISPLAY=:$(cat "$work/display")
fi

case "${1:-start}" in
	test) dotnet test tests/adimport.tests.csproj -nologo ;;
	start) mono src/bin/Debug/net48/adimport.exe ;;
	*) echo "usage: ./run.sh [start|test]" >&2; exit 2 ;;
esac
