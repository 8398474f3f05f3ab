#!/usr/bin/env bash
# Ends what start.sh started, by the PIDs it recorded
cd "$(dirname "$0")"
[ -f run/pids ] && kill $(cat run/pids) 2>/dev/null
rm -f run/pids
