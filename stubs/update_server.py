#!/usr/bin/env python3
# Stand-in for the update server and the game's servers. Serves HTTPS for updates.server.example
# on 127.0.0.1:443: /updates/manifest.json is built at start from a folder of published client
# files, /updates/manifest.sig signs it (RSA-SHA256, PKCS#1 v1.5, stubs/privada.pem), and
# /updates/files/<path> serves that folder's files as they are on disk. Accepts and closes TCP on
# 127.0.0.1:2106 and :7777. At start it maps the name to 127.0.0.1 in /etc/hosts and makes Mono
# trust its self-signed certificate, stubs/update-server.pem (cert-sync --user).
# Usage: update_server.py PUBLISHED_FOLDER
import hashlib, http.server, json, os, socket, ssl, subprocess, sys, threading, urllib.parse

HOST = "updates.server.example"
HERE = os.path.dirname(os.path.abspath(__file__))
PRESERVE = {"system/Option.ini", "system/user.ini", "system/WindowsInfo.ini", "system/C4Chat.ini", "system/s_info.ini", "system/chatfilter.ini"}


def manifest(folder):
    files = []
    for directory, _, names in os.walk(folder):
        for name in names:
            full = os.path.join(directory, name)
            data = open(full, "rb").read()
            path = os.path.relpath(full, folder).replace(os.sep, "/")
            files.append({"path": path, "sha256": hashlib.sha256(data).hexdigest(), "size": len(data), "preserve": path in PRESERVE})
    return sorted(files, key=lambda f: f["path"])


def trust():
    """Makes Mono trust the stand-in's certificate and maps its name to this machine."""
    subprocess.run(["cert-sync", "--quiet", "--user", os.path.join(HERE, "update-server.pem")], check=True)
    hosts = open("/etc/hosts").read()
    if not any(line.split()[1:2] == [HOST] for line in hosts.splitlines() if not line.startswith("#")):
        with open("/etc/hosts", "a") as f:
            f.write("127.0.0.1 " + HOST + "\n")


def game_port(port):
    listener = socket.create_server(("127.0.0.1", port))
    while True:
        listener.accept()[0].close()


def main(folder):
    files = manifest(folder)
    body = json.dumps({"version": 1, "release": "stand-in", "files": files}).encode()
    signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", os.path.join(HERE, "privada.pem")], input=body, capture_output=True, check=True).stdout
    published = {f["path"] for f in files}

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            path = urllib.parse.urlsplit(self.path).path
            name = urllib.parse.unquote(path[len("/updates/files/"):]) if path.startswith("/updates/files/") else None
            if path == "/updates/manifest.json":
                data = body
            elif path == "/updates/manifest.sig":
                data = signature
            elif name in published:
                data = open(os.path.join(folder, name), "rb").read()
            else:
                return self.send_error(404)
            self.send_response(200)
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

    trust()
    for port in (2106, 7777):
        threading.Thread(target=game_port, args=(port,), daemon=True).start()
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(HERE, "update-server.pem"), os.path.join(HERE, "update-server.key"))
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("listening", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main(os.path.abspath(sys.argv[1]))
