#!/usr/bin/env bash
# Starts the SAT web application on 127.0.0.1: nginx in front of fastcgi-mono-server4, the EFT Server stand-in
# (EFT_SERVER_DEFINITION, by default stubs/SFTPCOMINTERFACELib/eftserver.xml) and, unless SMTP_EXTERNAL is set,
# an SMTP server on the port that web.config names. Stops them all on Ctrl-C or TERM.
# Usage: EFTWebmail/host/start.sh [web root] [http port]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
repo=$(cd "$here/../.." && pwd)
root=$(cd "${1:-$repo/EFTWebmail/src/EFTWebmail}" && pwd)
port=${2:-8080}
fastcgi=$((port + 1))
run=$repo/run/host-$port
mkdir -p "$run/tmp"
export EFT_SERVER_DEFINITION=${EFT_SERVER_DEFINITION:-$repo/stubs/SFTPCOMINTERFACELib/eftserver.xml}
[ -f "$root/bin/EFTWebmail.dll" ] || dotnet build "$repo/EFTWebmail/src/EFTWebmail" -nologo -v q
cd "$run"
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
trap 'exit 0' INT TERM
if [ -z "${SMTP_EXTERNAL:-}" ]; then
    smtp=$(sed -n 's/.*key="SMTPServerPort" value="\([0-9]*\)".*/\1/p' "$root/web.config")
    python3 -m smtpd -n -c DebuggingServer "127.0.0.1:$smtp" > smtp.log 2>&1 & pids+=($!)
fi
fastcgi-mono-server4 /applications=/:"$root" /socket=tcp:127.0.0.1:$fastcgi > fastcgi.log 2>&1 & pids+=($!)
sed -e "s#@RUN@#$run#g; s#@ROOT@#$root#g; s#@PORT@#$port#g; s#@FASTCGI@#$fastcgi#g" "$here/nginx.conf" > nginx.conf
nginx -c "$run/nginx.conf" & pids+=($!)
echo "SAT web application: http://127.0.0.1:$port/adhocadmin.aspx (logs in $run)"
wait
