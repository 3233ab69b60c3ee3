#!/usr/bin/env bash
# Starts the manager window from the build output (dotnet build PrintProcessing.slnx first). It lives
# in the service's output, in PrintProcessorManager/, and reads the remoting port from
# ../PreProcessor.exe.config. Without a display it runs under Xvfb (DISPLAY=:99 unless set).
dir=$(cd "$(dirname "$0")/.." && pwd)/002_LantariaPodPreProcessor/bin/Debug/net48/PrintProcessorManager
if [ -z "$DISPLAY" ]; then
  export DISPLAY=${MANAGER_DISPLAY:-:99}
  pgrep -f "Xvfb $DISPLAY" >/dev/null || { Xvfb "$DISPLAY" -screen 0 1280x1024x24 >/dev/null 2>&1 & sleep 1; }
fi
cd "$dir" && exec mono PrintProcessorManager.exe
