#!/usr/bin/env bash
# Starts what the agent talks to on this machine: RabbitMQ (Debian's rabbitmq-server), the mail
# stand-in (Debian's python3-aiosmtpd on localhost:2525, printing each mail to stubs/run/mail.log)
# and the chat host and bot engine stand-in (stubs/ChatHost on https://localhost:5443, logging to
# stubs/run/chathost.log), with a self-signed certificate for localhost in this machine's trust
# store. Run again, it restarts the two stand-ins.
set -euo pipefail
cd "$(dirname "$0")"
run="$PWD/run"
mkdir -p "$run"

need=""
for pkg in rabbitmq-server amqp-tools python3-aiosmtpd openssl ca-certificates curl iproute2; do
  dpkg-query -W -f='${Status}' "$pkg" 2>/dev/null | grep -q "install ok installed" || need="$need $pkg"
done
if [ -n "$need" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null
fi

rabbitmqctl -q status >/dev/null 2>&1 || service rabbitmq-server start >/dev/null
rabbitmqctl -q await_startup

if [ ! -f "$run/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj /CN=localhost \
    -addext subjectAltName=DNS:localhost -keyout "$run/key.pem" -out "$run/cert.pem" 2>/dev/null
fi
if ! cmp -s "$run/cert.pem" /usr/local/share/ca-certificates/galbenex-chathost.crt; then
  cp "$run/cert.pem" /usr/local/share/ca-certificates/galbenex-chathost.crt
  update-ca-certificates >/dev/null 2>&1
fi

for name in mail chathost; do
  if [ -f "$run/$name.pid" ]; then
    pid="$(cat "$run/$name.pid")"
    kill -9 "$pid" 2>/dev/null || true
    while kill -0 "$pid" 2>/dev/null; do sleep 0.2; done
    rm -f "$run/$name.pid"
  fi
done

nohup /usr/bin/python3 -u -m aiosmtpd -n -l localhost:2525 >"$run/mail.log" 2>&1 &
echo $! >"$run/mail.pid"

dotnet build ChatHost -o "$run/chathost" -v q -nologo >/dev/null
nohup dotnet "$run/chathost/ChatHost.dll" --contentRoot "$PWD/ChatHost" --urls https://localhost:5443 \
  --Kestrel:Certificates:Default:Path="$run/cert.pem" --Kestrel:Certificates:Default:KeyPath="$run/key.pem" \
  >"$run/chathost.log" 2>&1 &
echo $! >"$run/chathost.pid"

for _ in $(seq 60); do
  curl -sf https://localhost:5443/file/logo.png -o /dev/null && break
  sleep 1
done
curl -sf https://localhost:5443/file/logo.png -o /dev/null
kill -0 "$(cat "$run/chathost.pid")" || { cat "$run/chathost.log"; exit 1; }
echo "RabbitMQ on localhost:5672, mail stand-in on localhost:2525, chat host stand-in on https://localhost:5443"
