#!/usr/bin/env bash
# Stand-in for what the program finds on a real work station: the print queues of the print
# system and the session keys that the terminal client's installation creates. Runs the command
# given to it with a CUPS scheduler holding two queues, Drukarka1 and Drukarka2 (nothing is ever
# printed to them), and a new Mono registry store (MONO_REGISTRY_PATH) holding the keys of
# session "demo", demo_80 and demo_128, each with TerminalType fslinux042 and Printer Drukarka2.
# Without DISPLAY the command runs under xvfb-run.
set -e
if ! lpstat -r | grep -q 'is running'; then
    cupsd
    for i in $(seq 50); do lpstat -r | grep -q 'is running' && break; sleep 0.1; done
fi
for printer in Drukarka1 Drukarka2; do
    lpadmin -p "$printer" -E -v socket://127.0.0.1:9100
done

export MONO_REGISTRY_PATH=$(mktemp -d)
for key in demo_80 demo_128; do
    dir="$MONO_REGISTRY_PATH/LocalMachine/software/wow6432node/cairosoftdata/putty/sessions/$key"
    mkdir -p "$dir"
    echo '<values><value name="TerminalType" type="string">fslinux042</value><value name="Printer" type="string">Drukarka2</value></values>' > "$dir/values.xml"
done

if [ -z "$DISPLAY" ]; then
    exec xvfb-run -a "$@"
fi
exec "$@"
