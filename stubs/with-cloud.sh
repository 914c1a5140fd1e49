#!/usr/bin/env bash
# Stand-in wrapper (test infrastructure, not product code): runs one command with the cloud
# stand-in (stubs/CloudStandIn: sign-in, backend API, Firestore, Storage, broker) started for it.
#   bash stubs/with-cloud.sh <command...>
# Builds the stand-in and stubs/schtasks, starts the stand-in in the background, waits until it is
# ready, runs the command with
#   HTTPS_PROXY / https_proxy = http://127.0.0.1:<proxy port>   (the product's https URLs reach it)
#   NO_PROXY / no_proxy       = 127.0.0.1,localhost,.nuget.org  (broker, admin port, restores)
#   SSL_CERT_FILE, CURL_CA_BUNDLE = the machine's roots + the stand-in's CA
#   CLOUD_STANDIN_URL         = http://127.0.0.1:<admin port> (assistant endpoint, test controls)
#   CLOUD_STANDIN_CA, CLOUD_STANDIN_BROKER_CERT, CLOUD_STANDIN_PROXY_PORT
#   PATH                      = stubs/schtasks/bin/Debug/net10.0 first
# then stops the stand-in by its pid and exits with the command's exit code. Runs from any
# directory, without standard input. Do not wrap this script itself in the build lock: it takes
# /tmp/garbera-build.lock for its own builds only. Concurrent runs wait for each other (the broker
# port 51234 and its pinned certificate are one per machine).
set -u

root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
if [ "$#" -eq 0 ]; then
    echo "usage: bash stubs/with-cloud.sh <command...>" >&2
    exit 2
fi

exec 9>/tmp/garbera-cloud-standin.lock
if ! flock -w 1800 9; then
    echo "with-cloud: another stand-in run held /tmp/garbera-cloud-standin.lock too long" >&2
    exit 1
fi

build_log="$(mktemp "${TMPDIR:-/tmp}/cloudstandin-build.XXXXXX")"
for project in CloudStandIn schtasks; do
    if ! flock /tmp/garbera-build.lock dotnet build "$root/stubs/$project" -nologo -v q </dev/null >"$build_log" 2>&1; then
        cat "$build_log" >&2
        echo "with-cloud: building stubs/$project failed" >&2
        rm -f "$build_log"
        exit 1
    fi
done
rm -f "$build_log"

state="$(mktemp -d "${TMPDIR:-/tmp}/cloudstandin.XXXXXX")"
standin_pid=""
stop_standin() {
    if [ -n "$standin_pid" ] && kill -0 "$standin_pid" 2>/dev/null; then
        kill "$standin_pid" 2>/dev/null
        wait "$standin_pid" 2>/dev/null
    fi
    standin_pid=""
}
trap 'stop_standin; rm -rf "$state"' EXIT
trap 'exit 130' INT
trap 'exit 143' TERM

dotnet "$root/stubs/CloudStandIn/bin/Debug/net10.0/CloudStandIn.dll" \
    --state-dir "$state" --ready-file "$state/ready.env" --proxy-port 0 --admin-port 0 \
    </dev/null >"$state/standin.log" 2>&1 &
standin_pid=$!

for _ in $(seq 1 300); do
    [ -f "$state/ready.env" ] && break
    if ! kill -0 "$standin_pid" 2>/dev/null; then
        echo "with-cloud: the stand-in exited before it was ready:" >&2
        cat "$state/standin.log" >&2
        exit 1
    fi
    sleep 0.1
done
if [ ! -f "$state/ready.env" ]; then
    echo "with-cloud: the stand-in was not ready after 30 s:" >&2
    cat "$state/standin.log" >&2
    exit 1
fi
# shellcheck disable=SC1091
. "$state/ready.env"

export CLOUD_STANDIN_URL CLOUD_STANDIN_CA CLOUD_STANDIN_BROKER_CERT CLOUD_STANDIN_PROXY_PORT
export HTTPS_PROXY="http://127.0.0.1:$CLOUD_STANDIN_PROXY_PORT"
export https_proxy="$HTTPS_PROXY"
export NO_PROXY="127.0.0.1,localhost,.nuget.org"
export no_proxy="$NO_PROXY"
export SSL_CERT_FILE="$CLOUD_STANDIN_CA_BUNDLE"
export CURL_CA_BUNDLE="$CLOUD_STANDIN_CA_BUNDLE"
export PATH="$root/stubs/schtasks/bin/Debug/net10.0:$PATH"

"$@"
rc=$?

stop_standin
exit $rc
