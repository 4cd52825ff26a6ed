#!/usr/bin/env bash
# Starts the service here, under Mono's mono-service, in a run folder (RUN_DIR, default stubs/run)
# that holds the service, its hosts.ini and the stand-ins of this folder beside it.
# `bash stubs/start.sh stop` stops it.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
run=${RUN_DIR:-$stubs/run}
if [ "$1" = stop ]; then
  kill -TERM "$(cat "$run/service.lock")"
  exit
fi
dotnet build -v q --nologo "$stubs/../001_AutoSendService/src/AutoSendService/AutoSendService.csproj" >/dev/null
mkdir -p "$run"
cp "$stubs"/../001_AutoSendService/src/AutoSendService/bin/Debug/net48/* "$run"/
gcc -shared -fPIC -o "$run/libkernel32.so" "$stubs/kernel32.c"
gcc -shared -fPIC -o "$run/EUCPComm.dll" "$stubs/EUCPComm.c"
export SMS_OUTBOX=${SMS_OUTBOX:-$run/outbox.txt}
cd "$run"
mono-service -l:"$run/service.lock" -m:AutoSendService "$run/AutoSendService.exe"
echo "service started in $run; messages go to $SMS_OUTBOX; stop with: bash $stubs/start.sh stop"
