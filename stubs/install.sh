#!/bin/bash
# Installs the stand-ins this machine needs for the monitor service (see README):
# the SMDC runtime stand-in to /usr/MELLARIARunnerCore, the MELLARIARun unit, and, where no
# service manager runs, the systemctl stand-in.
set -e
cd "$(dirname "$0")/.."
dotnet publish stubs/MELLARIARun -c Release -o /usr/MELLARIARunnerCore
mkdir -p /etc/systemd/system
install -m 644 stubs/systemctl/MELLARIARun.service /etc/systemd/system/MELLARIARun.service
if [ -d /run/systemd/system ]; then
    systemctl daemon-reload
else
    install -m 755 stubs/systemctl/systemctl /usr/local/bin/systemctl
fi
