#!/usr/bin/env bash
# Starts the stand-in for the game's download servers (see download_hosts.py) as root: maps the
# two host names to 127.0.0.1, makes a certificate for launchermeta.mojang.com that Mono trusts,
# writes a sample tree if none is there, and serves it in the background. Stop it with
#   kill "$(cat /tmp/download-hosts/server.pid)"
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
dir=${DOWNLOAD_HOSTS_DIR:-/tmp/download-hosts}
mkdir -p "$dir"

for host in launchermeta.mojang.com resources.download.minecraft.net; do
    grep -q " $host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done

if [ ! -f "$dir/cert.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj /CN=launchermeta.mojang.com \
        -addext subjectAltName=DNS:launchermeta.mojang.com -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
    # cert-sync takes two passes to replace a certificate of the same name that it trusted before.
    cert-sync --quiet --user "$dir/cert.pem"
    cert-sync --quiet --user "$dir/cert.pem"
fi

[ -d "$dir/www" ] || python3 "$stubs/download_hosts.py" --sample "$dir/www"

nohup python3 "$stubs/download_hosts.py" "$dir/www" "$dir/cert.pem" "$dir/key.pem" > "$dir/server.log" 2>&1 &
echo $! > "$dir/server.pid"
echo "serving $dir/www on 127.0.0.1:80 and :443 (pid $!)"
