#!/usr/bin/env bash
# Runs a command in a private network namespace whose loopback carries SSDP multicast, beside the
# router stand-in (stubs/router.py), so that no discovery leaves this machine. Needs root.
# Usage: stubs/netns.sh COMMAND [ARG]...
set -e
if [ "$IN_PRIVATE_NETNS" != 1 ]; then
    exec env IN_PRIVATE_NETNS=1 unshare -n "$0" "$@"
fi
ip link set lo up multicast on
ip route add 239.0.0.0/8 dev lo
python3 "$(dirname "$0")/router.py" > /dev/null &
trap 'kill $!' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/5431) 2> /dev/null; do sleep 0.1; done
"$@"
