#!/usr/bin/env bash
# Installs the stand-ins of the Windows host (see README): the NVIDIA driver library where
# DllImport("nvapi64.dll") finds it on Linux, and powercfg.exe, powershell.exe and sc.exe on PATH.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
cc -shared -fPIC -O2 -o /usr/local/lib/libnvapi64.dll.so "$here/nvapi64.c"
ldconfig
for tool in powercfg.exe powershell.exe sc.exe; do install -m 0755 "$here/$tool" /usr/local/bin/; done
