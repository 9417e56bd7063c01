#!/usr/bin/env bash
# Stand-in for a code-signing authority, for tests and tries only: makes a throwaway test CA in
# DIR (once), a code-signing certificate issued by it for the subject CN, and signs the
# executable IN with osslsigncode into OUT. Keys and certificates stay in DIR, out of git.
# Verify against this CA by starting the worker with WINTRUST_CA_FILE=DIR/ca.crt. With --revoke,
# the CA revokes CN's certificate, so that CN's next signing gets a new one, and writes its
# revocation list to DIR/ca.crl, which the worker checks with WINTRUST_CRL_FILE=DIR/ca.crl.
# usage: stubs/sign.sh DIR CN IN OUT, or stubs/sign.sh DIR CN --revoke
set -euo pipefail
[ $# -eq 4 ] || [ "${3-}" = --revoke ] || { echo "usage: $0 DIR CN IN OUT | $0 DIR CN --revoke" >&2; exit 2; }
dir=$1 cn=$2 in=$3 out=${4-}
mkdir -p "$dir"
if [ ! -f "$dir/ca.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=Test Signing CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout "$dir/ca.key" -out "$dir/ca.crt" 2>/dev/null
fi
name=$dir/$(printf '%s' "$cn" | sha1sum | cut -c1-12)
if [ "$in" = --revoke ]; then
  printf '[ca]\ndefault_ca=test_ca\n[test_ca]\ndatabase=%s/index.txt\ncrlnumber=%s/crlnumber\ndefault_md=sha256\ndefault_crl_days=2\n' "$dir" "$dir" > "$dir/ca.cnf"
  touch "$dir/index.txt"
  [ -f "$dir/crlnumber" ] || echo 01 > "$dir/crlnumber"
  openssl ca -config "$dir/ca.cnf" -keyfile "$dir/ca.key" -cert "$dir/ca.crt" -revoke "$name.crt" 2>/dev/null
  openssl ca -config "$dir/ca.cnf" -keyfile "$dir/ca.key" -cert "$dir/ca.crt" -gencrl -out "$dir/ca.crl" 2>/dev/null
  rm -f "$name.crt"
  exit 0
fi
if [ ! -f "$name.crt" ]; then
  openssl req -newkey rsa:2048 -nodes -subj "/CN=${cn//\//\\/}" -keyout "$name.key" -out "$name.csr" 2>/dev/null
  printf 'basicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature\nextendedKeyUsage=codeSigning\n' > "$name.ext"
  openssl x509 -req -in "$name.csr" -CA "$dir/ca.crt" -CAkey "$dir/ca.key" -CAcreateserial \
    -days 2 -extfile "$name.ext" -out "$name.crt" 2>/dev/null
fi
rm -f "$out"
osslsigncode sign -certs "$name.crt" -key "$name.key" -in "$in" -out "$out" >/dev/null
