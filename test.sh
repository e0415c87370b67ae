#!/usr/bin/env bash
# Builds Release and runs the built-in self test under Xvfb, with PulseAudio standing in for the
# sound card: the default sink is the PC's sound, and the monitor of a second sink, "mic", is the
# default source (the microphone). Exits with the number of failed checks.
set -e
cd "$(dirname "$0")"
dotnet build src -c Release -nologo -v q
if ! pactl info >/dev/null 2>&1; then
  pulseaudio -D --exit-idle-time=-1
  sleep 1
  pactl load-module module-null-sink sink_name=speakers >/dev/null
  pactl load-module module-null-sink sink_name=mic >/dev/null
  pactl set-default-sink speakers
  pactl set-default-source mic.monitor
fi
dir=$(mktemp -d)
set +e
PATH="$PWD/stubs:$PATH" xvfb-run -a -s "-screen 0 1280x720x24" mono src/bin/Release/net48/App.exe --selftest "$dir"
