#!/usr/bin/env bash
# Ejecuta el programa en esta máquina como lo dejaría instalado un usuario, contra los sustitutos de stubs/:
# compila, arranca los sustitutos de SQL Server y de la API del facturador sobre copias nuevas de sus datos
# de ejemplo, configura una copia del programa con el sustituto del instalador (HAS_OEM=true), apunta
# api_endpoint al sustituto de la API, lo ejecuta con los argumentos dados y muestra su registro de eventos.
# Uso: bash stubs/run.sh import facturas | bash stubs/run.sh init
set -euo pipefail
raiz=$(cd "$(dirname "$0")/.." && pwd)
puerto_sql=${PUERTO_SQL:-14330}
puerto_api=${PUERTO_API:-18080}
trabajo=$(mktemp -d /tmp/alvilia-XXXXXX)
bin=bin/Debug

dotnet build "$raiz/ExportadorPlanContable.sln" --nologo -v q >/dev/null

# Las facturas de ejemplo son de 2026: la copia las pasa al año en curso, el de los periodos de sage.sql.
sed "s/\"2026-/\"$(date +%Y)-/g" "$raiz/stubs/Invoicer/alvilia.json" > "$trabajo/alvilia.json"
dotnet "$raiz/stubs/SqlServer/$bin/net10.0/SqlServer.dll" "$puerto_sql" "$trabajo/sage.db" logic clave > "$trabajo/sqlserver.log" 2>&1 &
pid_sql=$!
dotnet "$raiz/stubs/Invoicer/$bin/net10.0/Invoicer.dll" "$puerto_api" clave-api "$trabajo/alvilia.json" > "$trabajo/invoicer.log" 2>&1 &
pid_api=$!
trap 'kill $pid_sql $pid_api 2>/dev/null || true' EXIT
for i in $(seq 1 100); do
    if grep -q escuchando "$trabajo/sqlserver.log" && grep -q escuchando "$trabajo/invoicer.log"; then
        break
    fi
    sleep 0.2
done

export MONO_EVENTLOG_TYPE="local:$trabajo/eventos" XDG_DATA_HOME="$trabajo"
programa="$trabajo/programa"
mkdir "$programa"
cp "$raiz/src/$bin/net48/"* "$programa/"
mono "$raiz/stubs/Instalador/$bin/net48/Instalador.exe" "$programa/ExportadorPlanContable.exe" "/TARGETDIR=$programa//" \
    "/INPUT_SERVER=127.0.0.1,$puerto_sql" /INPUT_DATABASE=SAGE /INPUT_USERDB=logic /INPUT_PASSDB=clave /INPUT_CLAVE_API=clave-api /HAS_OEM=true
sed -i "/name=\"api_endpoint\"/,/<\/setting>/ s|<value>.*</value>|<value>http://127.0.0.1:$puerto_api/</value>|" "$programa/ExportadorPlanContable.exe.config"

(cd "$programa" && mono ExportadorPlanContable.exe "$@")

echo
echo "Registro de eventos:"
registro="$trabajo/eventos/Alvilia facturador"
for entrada in $(ls "$registro" | grep '\.log$' | sort -n || true); do
    cat "$registro/$entrada"
    echo
done
echo
echo "Datos de esta ejecución en $trabajo (sage.db, alvilia.json, programa/ con su .exe.config)"
