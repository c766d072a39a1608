#!/usr/bin/env bash
# Starts the client-broker stand-in with a policy file, under Xvfb:
#   bash start.sh [policy.json]      (default: stubs/ClientBroker/sample-policy.json)
# Then type `logon NAME`, `logoff` or `stop`. The registry, the task store and the event log are
# kept under state/ (or $STATE); delete that folder to start afresh.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
policy=$(realpath "${1:-$here/stubs/ClientBroker/sample-policy.json}")
state=$(realpath -m "${STATE:-$here/state}")
mkdir -p "$state/registry" "$state/tasks" "$state/eventlog"
build=$(dotnet build "$here/stubs/ClientBroker" -nologo -v q 2>&1) || { echo "$build" >&2; exit 1; }
export MONO_REGISTRY_PATH="$state/registry" TASKSCHEDULER_STORE="$state/tasks" MONO_EVENTLOG_TYPE="local:$state/eventlog"
exec xvfb-run -a mono "$here/stubs/ClientBroker/bin/Debug/net48/ClientBroker.exe" "$policy"
