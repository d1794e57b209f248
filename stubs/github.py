"""Stand-in for GitHub's releases (api.github.com, github.com, objects.githubusercontent.com), which
can't be reached here. It is an HTTP proxy on 127.0.0.1: the updater reaches it through http_proxy,
and each CONNECT tunnel is served over TLS with a certificate from a throwaway CA. Only Mono
processes run with the HOME that it prints trust that CA. The latest release is TAG, with one asset for each
file in DIR.
Usage: python3 stubs/github.py PORT TAG DIR"""
import hashlib, http.server, json, os, shutil, ssl, subprocess, sys, tempfile, urllib.parse

port, tag, folder = int(sys.argv[1]), sys.argv[2], sys.argv[3]
home = tempfile.mkdtemp(prefix="github-stand-in-")

def run(*args):
    subprocess.run(args, cwd=home, env=dict(os.environ, HOME=home), check=True, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)

run("openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", "/CN=GitHub stand-in CA",
    "-keyout", "ca.key", "-out", "ca.pem")
run("openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", "/CN=github.com",
    "-CA", "ca.pem", "-CAkey", "ca.key", "-keyout", "key.pem", "-out", "cert.pem",
    "-addext", "subjectAltName=DNS:api.github.com,DNS:github.com,DNS:*.githubusercontent.com")
run("cert-sync", "--user", "ca.pem")
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(home, "cert.pem"), os.path.join(home, "key.pem"))


class Proxy(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    host = None

    def do_CONNECT(self):
        self.send_response(200)
        self.end_headers()
        self.host = self.path.rsplit(":", 1)[0]
        # The requests that follow on this connection are read from inside the tunnel.
        self.connection = context.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb", buffering=0)

    def do_GET(self):
        parts = urllib.parse.urlsplit(self.path).path.split("/")[1:]
        names = sorted(os.listdir(folder))
        if self.host == "api.github.com" and len(parts) == 5 and parts[0] == "repos" and parts[3:] == ["releases", "latest"]:
            assets = []
            for name in names:
                with open(os.path.join(folder, name), "rb") as f:
                    data = f.read()
                assets.append({"name": name, "size": len(data), "digest": "sha256:" + hashlib.sha256(data).hexdigest()})
            self.reply(200, json.dumps({"tag_name": tag, "draft": False, "prerelease": False, "assets": assets}).encode())
        elif self.host == "github.com" and len(parts) == 6 and parts[2:5] == ["releases", "download", tag] and parts[5] in names:
            self.reply(302, b"", "https://objects.githubusercontent.com/" + parts[5])
        elif self.host == "objects.githubusercontent.com" and len(parts) == 1 and parts[0] in names:
            with open(os.path.join(folder, parts[0]), "rb") as f:
                self.reply(200, f.read())
        else:
            self.reply(404, b"")

    def reply(self, status, body, location=None):
        self.send_response(status)
        if location:
            self.send_header("Location", location)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


try:
    with http.server.ThreadingHTTPServer(("127.0.0.1", port), Proxy) as server:
        print("HOME=%s http_proxy=http://127.0.0.1:%d" % (home, port), flush=True)
        server.serve_forever()
finally:
    shutil.rmtree(home, ignore_errors=True)
