#!/usr/bin/env bash
# Stand-in for the measurement device, which no machine here has: a serial loopback on a
# virtual port named by the first argument. All that eLAB sends comes straight back.
exec socat pty,link="$1",raw,echo=0 exec:cat
