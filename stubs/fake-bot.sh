#!/usr/bin/env bash
# Stand-in for the game's bot executable, which is not on these machines.
# Point Settings > default executable path at this file: it shows the arguments it got and runs until it is stopped.
echo "fake bot (pid $$) started with: $*"
while true; do sleep 1; done
