#!/usr/bin/env bash
# Starts TurnItOffNowService ("service") or TurnItOffNowUpdaterService ("updater") under Mono's
# mono-service with the stand-ins of stubs/: the settings API and update server on 127.0.0.1, the
# WTS library, the shutdown script first on PATH, the session table in STUB_STATE and the Windows
# event log written to files. Everything lives under RUN (default: run/ in the checkout).
#   bash stubs/start.sh service|updater
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
top=$(dirname "$stubs")
RUN=${RUN:-$top/run}
PORT=${STUB_PORT:-8480}
which=${1:?usage: start.sh service|updater}

export STUB_STATE=$RUN/state
export MONO_EVENTLOG_TYPE=local:$RUN/eventlog
export PATH=$stubs:$PATH
export LD_LIBRARY_PATH=$stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
mkdir -p "$STUB_STATE/services" "$RUN/eventlog" "$RUN/api" "$RUN/updates"
# One console session, logged on now, unless a table is there already.
[ -f "$STUB_STATE/sessions" ] || echo "1 0 $(date +%s) Console" > "$STUB_STATE/sessions"

bash "$stubs/build.sh"
dotnet build "$top/TurnItOffNowService" -nologo -v q
dotnet build "$top/TurnItOffNowUpdaterService" -nologo -v q

if ! (echo > "/dev/tcp/127.0.0.1/$PORT") 2>/dev/null; then
  nohup python3 "$stubs/settings_api.py" "$PORT" "$RUN/api" "$RUN/updates" > "$RUN/settings_api.log" 2>&1 &
  sleep 1
fi

# Copies a build output into a folder, with its address setting pointed at the stand-in server.
install_to() {
  mkdir -p "$2"
  cp -r "$1"/. "$2"
  sed -i -e "s#https://settings-api.example#http://127.0.0.1:$PORT#" \
         -e "s#https://update-server.example/api#http://127.0.0.1:$PORT#" "$2"/*.exe.config
}

# Installed, as installutil would, and registered with the Service Control Manager stand-in.
start_service() {
  install_to "$top/TurnItOffNowService/bin/Debug/net48" "$1"
  echo "$1/TurnItOffNowService.exe" > "$STUB_STATE/services/TurnItOffNowService"
  mono-service "-d:$1" "$1/TurnItOffNowService.exe"
}

case "$which" in
  service)
    start_service "$RUN/service" ;;
  updater)
    # On Mono, ProgramFiles is "": UpdateManager's paths are the single folder names
    # 'TurnItOffNow\Service' and 'TurnItOffNow\Config' under the updater's working folder.
    # The config app is Windows only: a note stands in for its files in the Config folder.
    mkdir -p "$RUN/updater/TurnItOffNow\\Config"
    echo "TurnItOffNowConfig (Windows only) is installed here on Windows." > "$RUN/updater/TurnItOffNow\\Config/README.txt"
    start_service "$RUN/updater/TurnItOffNow\\Service"
    # The updater checks at once: let the service finish starting first.
    until [ -f /tmp/TurnItOffNowService.exe.lock ]; do sleep 0.2; done; sleep 2
    install_to "$top/TurnItOffNowUpdaterService/bin/Debug/net48" "$RUN/updater"
    mono-service "-d:$RUN/updater" "$RUN/updater/TurnItOffNowUpdaterService.exe" ;;
  *)
    echo "usage: start.sh service|updater" >&2; exit 1 ;;
esac
echo "started $which; event log: $RUN/eventlog, stand-in state: $STUB_STATE"
