#!/usr/bin/env bash
# Instala lo que una máquina Debian nueva necesita para compilar y ejecutar el programa aquí.
set -euo pipefail
if ! dpkg -s mono-complete >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete
fi
