#!/usr/bin/env python3
"""Stand-in for Chrome's side of native messaging (Chrome is not on this machine).

Finds the host as Chrome does: the HKCU Chrome NativeMessagingHosts key the installer wrote (Mono keeps
HKCU under ~/.mono/registry), then the manifest it names; starts the host with the manifest's allowed
origin and sends one framed request per action, with the installation id that the extension reads from
torterio-install.json in its folder (none in a folder the helper did not install); prints each reply
and the host's exit code.
Usage: python3 stubs/chrome.py <extension folder> <action>...
"""
import json, os, struct, subprocess, sys
import xml.etree.ElementTree as ET

key = os.path.expanduser("~/.mono/registry/CurrentUser/software/google/chrome/nativemessaginghosts/com.torterio.importer/values.xml")
manifest = json.load(open(next(v.text for v in ET.parse(key).getroot() if v.get("name") == ""), encoding="utf-8"))
stamp = os.path.join(sys.argv[1], "torterio-install.json")
installation_id = json.load(open(stamp, encoding="utf-8"))["installationId"] if os.path.exists(stamp) else ""
host = subprocess.Popen(["mono", manifest["path"], manifest["allowed_origins"][0]], stdin=subprocess.PIPE, stdout=subprocess.PIPE)
for number, action in enumerate(sys.argv[2:], 1):
    body = json.dumps({"id": number, "action": action, "installationId": installation_id}).encode()
    host.stdin.write(struct.pack("<I", len(body)) + body)
    host.stdin.flush()
    head = host.stdout.read(4)
    if len(head) < 4:
        break
    print(action + ":", json.dumps(json.loads(host.stdout.read(struct.unpack("<I", head)[0])), ensure_ascii=False))
host.stdin.close()
print("host exit code:", host.wait())
