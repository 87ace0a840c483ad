#!/bin/sh
# Stand-in for the update site https://updates.example (a server that can't be had): Debian's nginx
# serves on this machine over HTTPS the client archive zenrezo-client.zip, built here with Debian's zip
# from client/ and the game client stand-in L2.cs. Run as root; it can be run again.
set -e
here=$(cd "$(dirname "$0")" && pwd)
www=$here/www
build=$www/build
key=/etc/nginx/updates.example.key
crt=/etc/nginx/updates.example.crt

rm -rf "$build" && mkdir -p "$build" "$www/downloads/clients"
cp -r "$here/client/." "$build/"
mcs -nologo -out:"$build/system_ru/L2.exe" "$here/L2.cs"
cp "$build/system_ru/L2.exe" "$build/system_en/L2.exe"
# Over a megabyte, so that a download reports progress and can be stopped midway; stored, not deflated.
mkdir -p "$build/textures" && head -c 3145728 /dev/urandom > "$build/textures/noise.utx"
rm -f "$www/downloads/clients/zenrezo-client.zip"
(cd "$build" && zip -q -r -fz -n .utx "$www/downloads/clients/zenrezo-client.zip" .)

# A self-signed certificate that the system and Mono trust (ca-certificates-mono syncs Mono's store).
if [ ! -f "$crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=updates.example \
        -addext subjectAltName=DNS:updates.example -keyout "$key" -out "$crt" 2>/dev/null
    cp "$crt" /usr/local/share/ca-certificates/updates.example.crt
    update-ca-certificates >/dev/null
fi
grep -q ' updates.example$' /etc/hosts || echo '127.0.0.1 updates.example' >> /etc/hosts

cat > "$www/nginx.conf" <<CONF
pid /run/updates.example.pid;
events {}
http {
    access_log off;
    server {
        listen 127.0.0.1:443 ssl;
        server_name updates.example;
        ssl_certificate $crt;
        ssl_certificate_key $key;
        root $www;
    }
}
CONF
nginx -c "$www/nginx.conf" -s stop 2>/dev/null && sleep 1 || true
nginx -c "$www/nginx.conf"
