#!/usr/bin/env bash
# Runs COMMAND in a private mount namespace with /sys/class hidden, so that SerialPort.GetPortNames()
# falls back to scanning /dev and lists the stand-in Pod's /dev/ttyUSB* link like a USB Pod.
# Usage: stubs/pod-port.sh COMMAND [ARGS...]
set -e
exec unshare -m -- sh -c 'mount -t tmpfs none /sys/class && exec "$@"' pod-port "$@"
