#!/usr/bin/env python3
# STAND-IN for an outside till plugin run by the hub's PluginHost (a vendor's payment, delivery, loyalty... add-on).
# Not anyone's plugin: it speaks PluginHost's line protocol, one JSON object a line on stdin/stdout, UTF-8.
# Install: copy this folder (plugin.py and plugin.json) into the plugins folder (PluginsRoot, or <DataDirectory>/plugins)
# as a folder named after the manifest's id, "standin.events"; POST /plugins/rescan lists it, POST
# /plugins/standin.events/allow {"allowed":true} starts it (command "python3 plugin.py" in its folder).
# Answers: hello -> {"type":"ready"}, ping -> {"type":"pong"}, event -> {"type":"log","message":"event <name> ..."};
# stop (or the end of stdin) -> exit 0. Every message it is sent is appended, as read, to received.jsonl in its folder
# (and its process id is written to standin.pid there at start);
# a line that is not JSON goes to stderr (the hub keeps the tail of stderr for the exit message).
import json, os, sys

sys.stdin.reconfigure(encoding="utf-8"); sys.stdout.reconfigure(encoding="utf-8")
here = os.path.dirname(os.path.abspath(__file__))
with open(os.path.join(here, "standin.pid"), "w") as pid: pid.write(str(os.getpid()))

def say(message):
    sys.stdout.write(json.dumps(message, ensure_ascii=False) + "\n"); sys.stdout.flush()

for line in sys.stdin:
    try: message = json.loads(line)
    except ValueError: print("not JSON: " + line.strip(), file=sys.stderr, flush=True); continue
    with open(os.path.join(here, "received.jsonl"), "a", encoding="utf-8") as log: log.write(line.rstrip("\r\n") + "\n")
    kind = message.get("type") if isinstance(message, dict) else None
    if kind == "hello": say({"type": "ready"})
    elif kind == "ping": say({"type": "pong"})
    elif kind == "event": say({"type": "log", "message": "event %s: %s" % (message.get("name"), json.dumps(message.get("data"), ensure_ascii=False)[:300])})
    elif kind == "stop": break
