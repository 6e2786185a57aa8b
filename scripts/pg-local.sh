#!/usr/bin/env bash
# Starts a throwaway PostgreSQL 15 cluster (Debian's packages) on localhost:55432 with trust auth,
# for the tests and the example. Does nothing when a server already answers on that port.
set -euo pipefail

PUERTO=55432
BIN=/usr/lib/postgresql/15/bin

if [ ! -x "$BIN/pg_ctl" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi

if "$BIN/pg_isready" -q -h localhost -p "$PUERTO"; then
    exit 0
fi

DATOS=$(mktemp -d /tmp/melrario-pg.XXXXXX)
chown postgres "$DATOS"
runuser -u postgres -- "$BIN/initdb" -D "$DATOS" -U postgres -A trust >/dev/null
runuser -u postgres -- "$BIN/pg_ctl" -D "$DATOS" -l "$DATOS/postgres.log" -w start \
    -o "-p $PUERTO -c listen_addresses=localhost -c unix_socket_directories=$DATOS -c fsync=off" >/dev/null
echo "PostgreSQL 15 escucha en localhost:$PUERTO (datos en $DATOS)."
