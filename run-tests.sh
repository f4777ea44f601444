#!/usr/bin/env bash
# Builds everything and runs all the tests. The e-mail service's tests get a throwaway PostgreSQL
# cluster and an aiosmtpd sink writing to a Maildir, both on loopback, stopped again at the end.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all

dotnet build VALRELIN.RMS.Encyptor/examples/EncryptorExample
dotnet test VALRELIN.RMS.Encyptor/tests/VALRELIN.RMS.Encyptor.Tests
dotnet build WRMSServicoDeEmail/tests/WRMSServicoDeEmail.Tests

pg_bin=$(ls -d /usr/lib/postgresql/*/bin | tail -n 1)
work=$(mktemp -d)
chown postgres "$work"
pg_port=${WRMS_TEST_PG_PORT:-55432}
smtp_port=${WRMS_TEST_SMTP_PORT:-58025}
su postgres -c "$pg_bin/initdb -D $work/pg -A trust -U postgres" > /dev/null
su postgres -c "$pg_bin/pg_ctl -D $work/pg -l $work/pg.log -w -o '-p $pg_port -k $work -c listen_addresses=127.0.0.1' start" > /dev/null
/usr/bin/python3 -m aiosmtpd -n -l "127.0.0.1:$smtp_port" -c aiosmtpd.handlers.Mailbox "$work/mail" &
smtp=$!
trap 'kill $smtp; su postgres -c "$pg_bin/pg_ctl -D $work/pg -m fast stop" > /dev/null; rm -rf "$work"' EXIT
until (echo > "/dev/tcp/127.0.0.1/$smtp_port") 2> /dev/null; do kill -0 $smtp; sleep 0.2; done

WRMS_TEST_PG="Host=127.0.0.1;Port=$pg_port;Username=postgres" WRMS_TEST_SMTP_PORT=$smtp_port WRMS_TEST_MAILDIR="$work/mail" \
  dotnet test --no-build WRMSServicoDeEmail/tests/WRMSServicoDeEmail.Tests
