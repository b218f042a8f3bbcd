#!/usr/bin/env bash
# STAND-IN for the station's microphone, the one host this machine lacks: starts a PulseAudio
# daemon if none answers and loads a 440 Hz sine source (module-sine-source) that the program's
# CaptureDeviceEnumerator lists and records like a real capture device.
# Usage: eval "$(bash stubs/audio-device.sh)"   (the source name can be set with LORVENIA_SINE_SOURCE)
# It prints an export of PULSE_SERVER, so that pactl and parec find the daemon even where
# XDG_CONFIG_HOME points elsewhere (as in the tests).
set -euo pipefail
source_name="${LORVENIA_SINE_SOURCE:-lorvenia_sine_mic}"

if ! pactl info >/dev/null 2>&1; then
  pulseaudio --daemonize=yes --exit-idle-time=-1 2>/dev/null || true
  for _ in $(seq 1 50); do pactl info >/dev/null 2>&1 && break; sleep 0.1; done
fi

if ! pactl list short sources | cut -f2 | grep -qx "$source_name"; then
  pactl load-module module-sine-source source_name="$source_name" frequency=440 >/dev/null
fi
server="$(pactl info | sed -n 's/^Server String: //p')"
case "$server" in /*) server="unix:$server" ;; esac
echo "audio stand-in ready: PulseAudio source $source_name at $server" >&2
echo "export PULSE_SERVER=$server"
