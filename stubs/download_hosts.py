#!/usr/bin/env python3
"""Stand-in for the game's download servers (launchermeta.mojang.com over http and https, and
resources.download.minecraft.net), so that the cacher can be tried on a machine that can't reach
them. It serves files from ROOT/<host>/<path> on 127.0.0.1, port 80 for http and 443 for https,
choosing the file by the request's Host header; a missing file is a 404.

    download_hosts.py ROOT CERT KEY    serve ROOT
    download_hosts.py --sample ROOT    write a small sample tree into ROOT
"""
import hashlib, http.server, json, lzma, os, ssl, sys, threading

META = "launchermeta.mojang.com"
ASSETS = "resources.download.minecraft.net"
JAVA_INDEX = "/v1/products/java-runtime/2ec0cc96c44e5a76b9c8b7c39df7210883d12871/all.json"


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        host = self.headers.get("Host", "").split(":")[0]
        path = os.path.normpath("/" + self.path.split("?")[0]).lstrip("/")
        name = os.path.join(self.server.root, host, path)
        if not host or host.startswith(".") or not os.path.isfile(name):
            self.send_error(404)
            return
        with open(name, "rb") as f:
            data = f.read()
        self.send_response(200)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def serve(root, cert, key):
    servers = []
    for port in (80, 443):
        server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler)
        server.root = root
        if port == 443:
            context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
            context.load_cert_chain(cert, key)
            server.socket = context.wrap_socket(server.socket, server_side=True)
        servers.append(server)
    threading.Thread(target=servers[1].serve_forever, daemon=True).start()
    servers[0].serve_forever()


def sample(root):
    """Writes two versions, their assets and a Java runtime, every url, size and sha1 real."""
    def put(url, data):
        """Writes data at the host and path of url and returns {url, size, sha1} for it."""
        if isinstance(data, str):
            data = data.encode()
        name = os.path.join(root, url.split("://", 1)[1])
        os.makedirs(os.path.dirname(name), exist_ok=True)
        with open(name, "wb") as f:
            f.write(data)
        return {"url": url, "size": len(data), "sha1": hashlib.sha1(data).hexdigest()}

    def packaged(name, data):
        sha1 = hashlib.sha1(data.encode()).hexdigest()
        return put("http://%s/v1/packages/%s/%s" % (META, sha1, name), data)

    shared = b"sound shared by both versions\n"
    versions = []
    for id in ("1.0", "1.1"):
        assets = {"minecraft/sounds/shared.ogg": shared, "minecraft/lang/%s.json" % id: ('{"version": "%s"}\n' % id).encode()}
        objects = {}
        for name, data in assets.items():
            hash = hashlib.sha1(data).hexdigest()
            put("http://%s/%s/%s" % (ASSETS, hash[:2], hash), data)
            objects[name] = {"hash": hash, "size": len(data)}
        assetIndex = packaged("%s.json" % id, json.dumps({"objects": objects}))
        assetIndex["id"] = id
        details = {
            "id": id,
            "assetIndex": assetIndex,
            "downloads": {
                "client": put("http://%s/v1/objects/client-%s/client.jar" % (META, id), "client " + id + "\n"),
                "server": put("http://%s/v1/objects/server-%s/server.jar" % (META, id), "server " + id + "\n"),
            },
            "libraries": [{"name": "org.example:sample:" + id, "downloads": {
                "artifact": put("http://%s/libraries/sample-%s.jar" % (META, id), "library " + id + "\n"),
                "classifiers": {"natives-linux": put("http://%s/libraries/sample-%s-natives-linux.jar" % (META, id), "natives " + id + "\n")},
            }}],
            "logging": {"client": {"file": put("http://%s/v1/objects/logging-%s/client.xml" % (META, id), "<Configuration/>\n<!-- " + id + " -->\n")}},
        }
        entry = packaged("%s.json" % id, json.dumps(details, indent=2))
        entry.pop("size")
        versions.append(dict(id=id, type="release", **entry))
    put("http://%s/mc/game/version_manifest_v2.json" % META,
        json.dumps({"latest": {"release": "1.1", "snapshot": "1.1"}, "versions": versions}, indent=2))

    raw = b"#!/bin/sh\necho sample java runtime\n"
    objects = "https://%s/v1/objects/%s/" % (META, hashlib.sha1(raw).hexdigest())
    files = {"bin": {"type": "directory"}, "bin/java": {"type": "file", "executable": True, "downloads": {
        "raw": put(objects + "java", raw),
        "lzma": put(objects + "java.lzma", lzma.compress(raw, lzma.FORMAT_ALONE)),
    }}}
    manifest = put("https://%s/v1/packages/runtime/manifest.json" % META, json.dumps({"files": files}))
    put("https://%s%s" % (META, JAVA_INDEX), json.dumps({"linux": {"java-runtime-alpha": [
        {"manifest": manifest, "version": {"name": "17.0.1", "released": "2021-10-19T00:00:00+00:00"}}]}}, indent=2))


if __name__ == "__main__":
    if sys.argv[1] == "--sample":
        sample(sys.argv[2])
    else:
        serve(*sys.argv[1:4])
