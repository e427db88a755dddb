#!/bin/sh
# Sample hardware counter script, run by the payment service (PhysicalCounterByScript) as
#   counter.sh <units> <pin> <script path> <queue path>
# On a machine it queues <units> pulses on GPIO <pin>; here it only records what it is given,
# one line per call, in the queue file.
echo "$1 $2 $3" >> "$4"
