#!/usr/bin/env bash
# Runs the service PreProcessor.exe from the build output (build first: dotnet build PrintProcessing.slnx).
#   preprocessor.sh standalone   in the foreground, as `mono PreProcessor.exe standalone` (Ctrl-C stops it)
#   preprocessor.sh start        as a service under mono-service (PreProcessorService.OnStart runs)
#   preprocessor.sh stop         stops that service (SIGTERM: OnStop runs)
#   preprocessor.sh status       prints running or stopped
# PREPROCESSOR_DIR overrides the folder that holds PreProcessor.exe.
dir=${PREPROCESSOR_DIR:-$(cd "$(dirname "$0")/.." && pwd)/002_LantariaPodPreProcessor/bin/Debug/net48}
lock=$dir/preprocessor.lock
case "$1" in
  standalone) cd "$dir" && exec mono PreProcessor.exe standalone ;;
  start) # a lock file left by a service that died would keep mono-service from starting
    [ -f "$lock" ] && ! kill -0 "$(cat "$lock")" 2>/dev/null && rm -f "$lock"
    cd "$dir" && mono-service -l:"$lock" -d:"$dir" PreProcessor.exe ;;
  stop) [ -f "$lock" ] && kill "$(cat "$lock")" && while kill -0 "$(cat "$lock" 2>/dev/null)" 2>/dev/null; do sleep 0.2; done ;;
  status) if [ -f "$lock" ] && kill -0 "$(cat "$lock")" 2>/dev/null; then echo running; else echo stopped; fi ;;
  *) echo "usage: $0 standalone|start|stop|status"; exit 2 ;;
esac
