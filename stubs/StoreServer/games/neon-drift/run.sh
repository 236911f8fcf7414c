#!/bin/sh
# A stand-in game served by the stand-in store server: prints the licence the launcher hands it.
echo "Neon Drift started with $*: PHOTON_LICENSE=$PHOTON_LICENSE GEARBOX_LICENSE=$GEARBOX_LICENSE"
