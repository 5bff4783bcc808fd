#!/usr/bin/env bash
# Runs the program as its users run it, here: starts PostgreSQL and each stand-in of stubs/ that is not
# running yet, then runs the built BelteTec.exe under Mono beside its config.ini.
# Run `bash tests/run.sh` once first: it installs what is missing and creates the role and database.
set -euo pipefail
cd "$(dirname "$0")"
as_root() { if [ "$(id -u)" = 0 ]; then "$@"; else sudo "$@"; fi; }
pg_isready -q -h 127.0.0.1 -p 5432 || as_root pg_ctlcluster 15 main start
dotnet build BelteTec.sln -nologo -v q >/dev/null
listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
for stub in SqlServer:1433 Api:5080; do
    name=${stub%:*} port=${stub#*:}
    if ! listening "$port"; then
        nohup dotnet "stubs/$name/bin/Debug/net10.0/$name.dll" >"stubs/$name/bin/$name.log" 2>&1 &
        for i in $(seq 60); do listening "$port" && break; sleep 0.5; done
    fi
done
cd src/bin/Debug/net48
MONO_IOMAP=all exec mono BelteTec.exe
