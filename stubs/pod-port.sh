#!/usr/bin/env bash
# Runs COMMAND in a private mount namespace with /sys/class hidden, so that SerialPort.GetPortNames()
# falls back to scanning /dev and lists the stand-in Pod's /dev/ttyUSB* link like a USB Pod.
# Usage: stubs/pod-port.sh COMMAND [ARGS...]
set -e
if [ "$#" -eq 0 ]; then
  echo "usage: $0 COMMAND [ARGS...]" >&2
  exit 2
fi
exec unshare -m -- sh -c 'mount -t tmpfs none /sys/class && exec "$@"' pod-port "$@"
