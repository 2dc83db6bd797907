#!/usr/bin/env bash
# Azurite (Azure Storage emulator, npm package `azurite`) for the WebApiCommon storage tests.
#   .ci/azurite.sh start   installs it outside the repo if missing, starts it on 127.0.0.1
#                          (blob 10000, queue 10001, table 10002) and waits until it answers
#   .ci/azurite.sh stop    stops the instance started by `start`
set -euo pipefail
AZURITE_HOME="${AZURITE_HOME:-/opt/brirarel-azurite}"
AZURITE_VERSION="3.37.0"
RUN_DIR="${TMPDIR:-/tmp}/brirarel-azurite-run"
PID_FILE="$RUN_DIR/azurite.pid"

case "${1:-}" in
  start)
    if [ ! -x "$AZURITE_HOME/node_modules/.bin/azurite" ]; then
      mkdir -p "$AZURITE_HOME"
      npm install --prefix "$AZURITE_HOME" --no-audit --no-fund --loglevel=error "azurite@$AZURITE_VERSION" >/dev/null
    fi
    rm -rf "$RUN_DIR" && mkdir -p "$RUN_DIR"
    "$AZURITE_HOME/node_modules/.bin/azurite" --silent --inMemoryPersistence --skipApiVersionCheck --loose \
      --blobHost 127.0.0.1 --queueHost 127.0.0.1 --tableHost 127.0.0.1 \
      >"$RUN_DIR/azurite.log" 2>&1 &
    echo $! >"$PID_FILE"
    for _ in $(seq 1 60); do
      if (exec 3<>/dev/tcp/127.0.0.1/10000) 2>/dev/null && (exec 3<>/dev/tcp/127.0.0.1/10002) 2>/dev/null; then
        exit 0
      fi
      sleep 0.5
    done
    echo "azurite did not start:" >&2; cat "$RUN_DIR/azurite.log" >&2
    exit 1
    ;;
  stop)
    if [ -f "$PID_FILE" ]; then
      kill "$(cat "$PID_FILE")" 2>/dev/null || true
      rm -f "$PID_FILE"
    fi
    ;;
  *)
    echo "usage: $0 start|stop" >&2
    exit 2
    ;;
esac
