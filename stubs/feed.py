#!/usr/bin/env python3
"""Stand-in for the update channel: builds the packages ElleTor-X.Y.Z.zip (the application stand-in
as ElleTor.exe, the built Loader.exe as Starter.exe), writes stable.json and preview.json and
serves them on 127.0.0.1:PORT.   feed.py [PORT] [FOLDER]   (8765, stubs/bin/feed)"""
import functools, hashlib, http.server, json, os, sys, zipfile

here = os.path.dirname(os.path.abspath(__file__))
port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
root = sys.argv[2] if len(sys.argv) > 2 else os.path.join(here, "bin", "feed")
app = os.path.join(here, "bin", "Debug", "net48", "ElleTor.exe")
loader = os.path.join(here, "..", "src", "bin", "Debug", "net48", "Loader.exe")

for channel, version in (("stable", "1.0.0"), ("preview", "1.1.0")):
    name = "ElleTor-%s.zip" % version
    os.makedirs(os.path.join(root, version), exist_ok=True)
    zip_path = os.path.join(root, version, name)
    with zipfile.ZipFile(zip_path, "w") as z:
        z.write(app, "ElleTor.exe")
        z.write(loader, "Starter.exe")
    data = open(zip_path, "rb").read()
    with open(os.path.join(root, channel + ".json"), "w") as f:
        json.dump({"version": version, "zip": {"name": name, "sha256": hashlib.sha256(data).hexdigest(), "size": len(data)}}, f)

print("update channel: http://127.0.0.1:%d/ serving %s" % (port, root), flush=True)
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=root)
http.server.ThreadingHTTPServer(("127.0.0.1", port), handler).serve_forever()
