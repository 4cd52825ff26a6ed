#!/usr/bin/env bash
# Runs the service here with the stand-ins of this folder. It builds the service, the SQL Server
# stand-in and the two native stand-ins, lays them out in a run folder (RUN_DIR, default
# stubs/run) beside the service's hosts.ini, makes a fresh database there from schema.sql and DATA
# (default stubs/sample.sql), then starts the stand-in on the port of hosts.ini and the service
# under mono-service. FAKE_START="YYYY-MM-DD hh:mm:ss" starts both on libfaketime's clock there.
# `bash stubs/start.sh stop` stops both.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
service=$stubs/../src/AutoSendService
run=${RUN_DIR:-$stubs/run}
if [ "$1" = stop ]; then
  service_pid=$(cat "$run/service.lock" 2>/dev/null || true)
  server_group=-$(cat "$run/sqlserver.pid")
  kill -TERM $service_pid -- "$server_group" 2>/dev/null || true
  for _ in $(seq 100); do
    kill -0 $service_pid 2>/dev/null || kill -0 -- "$server_group" 2>/dev/null || break
    sleep 0.2
  done
  exit
fi
dotnet build -v q --nologo "$service/AutoSendService.csproj" >/dev/null
dotnet build -v q --nologo "$stubs/SqlServer/SqlServer.csproj" >/dev/null
mkdir -p "$run"
rm -f "$run/sms.db" "$run/outbox.txt"
cp "$service"/bin/Debug/net48/* "$run"/
gcc -shared -fPIC -o "$run/libkernel32.so" "$stubs/kernel32.c"
gcc -shared -fPIC -o "$run/EUCPComm.dll" "$stubs/EUCPComm.c"
export SMS_OUTBOX=${SMS_OUTBOX:-$run/outbox.txt}
fake=()
[ -z "$FAKE_START" ] || fake=(env FAKETIME="@$FAKE_START" LD_PRELOAD="$(ls /usr/lib/*/faketime/libfaketime.so.1)")
port=$(tr -d '\r' <"$run/hosts.ini" | sed -n 's/^servername *= *[^,]*,\([0-9]*\).*/\1/p')
setsid "${fake[@]}" dotnet "$stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll" "$port" "$run/sms.db" \
  "$service/schema.sql" "${DATA:-$stubs/sample.sql}" >"$run/sqlserver.log" 2>&1 </dev/null &
echo $! >"$run/sqlserver.pid"
for _ in $(seq 150); do grep -q stand-in "$run/sqlserver.log" && break; sleep 0.2; done
cd "$run"
"${fake[@]}" mono-service -l:"$run/service.lock" -m:AutoSendService "$run/AutoSendService.exe"
echo "SQL Server stand-in on 127.0.0.1,$port with $run/sms.db; service started in $run"
echo "messages sent go to $SMS_OUTBOX; stop both with: bash $stubs/start.sh stop"
