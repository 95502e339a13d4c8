#!/usr/bin/env bash
# Stand-in for the Flux Capacitor Link device: a socat pseudo-terminal pair. The program opens
# the first end (its COMPort, default /tmp/fcl-com); each byte it sends is read at the other end
# and printed decoded: pulse speed (bits 0-6) and red LEDs (bit 7).
port=${1:-/tmp/fcl-com}
socat pty,raw,echo=0,link="$port" pty,raw,echo=0,link="$port-device" &
trap 'kill $!' EXIT
while [ ! -e "$port-device" ]; do sleep 0.1; done
stdbuf -o0 od -An -v -tu1 -w1 < "$port-device" | while read -r byte; do
    echo "pulse speed $((byte & 127)), red LEDs $((byte >> 7))"
done
