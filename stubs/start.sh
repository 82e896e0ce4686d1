#!/usr/bin/env bash
# Starts the agent with its stand-ins: the PrintCloud stand-in for the Ralvirix Print service and
# a socat listener on 127.0.0.1:9100 for the printer. CUPS and poppler are the real ones.
# Settings from the environment: RALVIRIX_JOBS (jobs folder), RALVIRIX_OUT (printed bytes),
# RALVIRIX_PAIRING_CODE (ten letters or digits).
set -euo pipefail
cd "$(dirname "$0")/.."
state=/var/tmp/ralvirix-print-stub
jobs=${RALVIRIX_JOBS:-$state/jobs}
out=${RALVIRIX_OUT:-$state/out}
code=${RALVIRIX_PAIRING_CODE:-ABCDE12345}
url=https://localhost:8443

missing=()
for tool in cupsd:cups pdftoppm:poppler-utils socat:socat openssl:openssl; do
  command -v "${tool%%:*}" >/dev/null || [ -x "/usr/sbin/${tool%%:*}" ] || missing+=("${tool#*:}")
done
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi
mkdir -p "$jobs" "$out"
# There is no systemd here: cupsd is started by hand and asked until it answers.
lpstat -r | grep -q "scheduler is running" || /usr/sbin/cupsd
until lpstat -r | grep -q "scheduler is running"; do sleep 1; done
for queue in Front Receipt; do /usr/sbin/lpadmin -p "$queue" -v socket://127.0.0.1:9100 -E; done

if [ ! -f "$state/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
    -addext subjectAltName=DNS:localhost -keyout "$state/key.pem" -out "$state/cert.pem"
fi
export SSL_CERT_FILE=$state/cert.pem

trap 'kill $(jobs -p) 2>/dev/null || true' EXIT
# The printer stand-in keeps each job's bytes in a file of its own.
socat TCP-LISTEN:9100,bind=127.0.0.1,reuseaddr,fork SYSTEM:"cat > '$out'/\$(date +%s%N).prn" &
dotnet build stubs/PrintCloud -v q -nologo
dotnet stubs/PrintCloud/bin/Debug/net10.0/PrintCloud.dll --urls "$url" \
  --Kestrel:Certificates:Default:Path="$state/cert.pem" --Kestrel:Certificates:Default:KeyPath="$state/key.pem" \
  --Jobs "$jobs" --PairingCode "$code" --Logging:LogLevel:Microsoft.AspNetCore=Warning &
until (exec 3<>/dev/tcp/127.0.0.1/8443) 2>/dev/null; do sleep 1; done

dotnet run --project src -- --pair --code "$code" --service-url "$url"
dotnet run --project src -- --Agent:ServiceUrl="$url" --Agent:EscPosPrinters:0=Receipt
