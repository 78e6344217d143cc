#!/usr/bin/env bash
# Starts the test POP3/IMAP4 server (Debian's dovecot) on 127.0.0.1: POP3 10110, POP3S 10995, IMAP 10143,
# IMAPS 10993; the SOCKS4/SOCKS5 proxy (Debian's dante-server) on 127.0.0.1 10180; and the HTTP CONNECT proxy
# (Debian's tinyproxy, Basic authentication) on 127.0.0.1 10181; and the OAuth2 token introspection stand-in
# (stubs/OAuth2Introspection, python3) on 127.0.0.1 10182 for dovecot's XOAUTH2, which knows the tokens that
# the tests write to oauth2-tokens. Run folder: $IXM_DOVECOT_DIR (default /tmp/ixm-dovecot), holding a self-signed certificate made
# here (cert.pem, trusted by the tests), the users file, the maildirs (mail/<user>) and the log.
# A server already started from this folder is stopped first.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
dir="${IXM_DOVECOT_DIR:-/tmp/ixm-dovecot}"
if [ -f "$dir/dovecot.conf" ]; then
  dovecot -c "$dir/dovecot.conf" stop 2>/dev/null || true
  sleep 1
fi
for pid in danted.pid tinyproxy.pid introspect.pid; do
  if [ -f "$dir/$pid" ]; then
    kill "$(cat "$dir/$pid")" 2>/dev/null || true
  fi
done
rm -rf "$dir"
mkdir -p "$dir/run" "$dir/state" "$dir/mail" "$dir/home"
chmod 0777 "$dir/mail" "$dir/home"
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=127.0.0.1" \
  -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" \
  -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
: > "$dir/users"
for u in pop1 pop2 pop3 pop4 pop5 pop6 imap1 imap2 imap3 imap4 imap5 imap6; do
  echo "$u:{PLAIN}secret" >> "$dir/users"
done
sed "s#@DIR@#$dir#g" "$here/dovecot.conf.in" > "$dir/dovecot.conf"
sed "s#@DIR@#$dir#g" "$here/dovecot-oauth2.conf.ext.in" > "$dir/dovecot-oauth2.conf.ext"
: > "$dir/oauth2-tokens"
nohup python3 "$here/../../../stubs/OAuth2Introspection/introspect.py" 10182 "$dir/oauth2-tokens" \
  > "$dir/introspect.log" 2>&1 &
echo $! > "$dir/introspect.pid"
dovecot -c "$dir/dovecot.conf"
sed "s#@DIR@#$dir#g" "$here/danted.conf.in" > "$dir/danted.conf"
danted -D -f "$dir/danted.conf" -p "$dir/danted.pid"
sed "s#@DIR@#$dir#g" "$here/tinyproxy.conf.in" > "$dir/tinyproxy.conf"
# tinyproxy writes its log as the user nobody.
install -m 0666 /dev/null "$dir/tinyproxy.log"
tinyproxy -c "$dir/tinyproxy.conf"
for i in $(seq 1 50); do
  if (exec 3<>/dev/tcp/127.0.0.1/10110) 2>/dev/null; then
    echo "dovecot started in $dir"
    exit 0
  fi
  sleep 0.2
done
echo "dovecot did not start; see $dir/dovecot.log" >&2
cat "$dir/dovecot.log" >&2 || true
exit 1
