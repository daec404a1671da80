#!/usr/bin/env bash
# Instala lo que una máquina Debian nueva necesita para compilar y ejecutar el programa aquí.
set -euo pipefail
if ! dpkg -s mono-complete >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete
fi

# Sustituto de DPAPI (stubs/DataProtection): el proveedor DataProtectionConfigurationProvider de Mono no está implementado.
sed -i 's|type="System.Configuration.DpapiProtectedConfigurationProvider, System.Configuration, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a"|type="DataProtection.ProveedorDpapi, DataProtection"|' /etc/mono/4.5/machine.config
