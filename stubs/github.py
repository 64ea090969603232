#!/usr/bin/env python3
"""Stand-in for GitHub's releases API (a server that can't be had here), on 127.0.0.1.

It serves a folder of releases: one subfolder a release, named by its tag, holding that build's
game files (Misfire.exe and whatever lies beside it), and optionally notes.txt (the release
notes), Misfire-Launcher.exe (a launcher build) and launcher.txt (the launcher version that the
build needs). The newest tag, in natural order, is the latest release. Every hash and size is
computed from the files on disk on each request, so a new subfolder is a new release at once.
"""
import argparse
import gzip
import hashlib
import io
import json
import os
import re
import zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import quote, unquote

RELEASE_FILES = {"notes.txt", "launcher.txt", "Misfire-Launcher.exe"}   # not part of the game


def natural(tag):
    return [int(part) if part.isdigit() else part for part in re.split(r"(\d+)", tag)]


def sha256(data):
    return hashlib.sha256(data).hexdigest()


def read(path):
    with open(path, "rb") as f:
        return f.read()


class Release:
    def __init__(self, root, tag):
        self.tag, self.dir = tag, os.path.join(root, tag)
        self.files = {}   # game path with '/' -> file on disk
        for folder, _, names in os.walk(self.dir):
            for name in names:
                path = os.path.relpath(os.path.join(folder, name), self.dir).replace(os.sep, "/")
                if path not in RELEASE_FILES:
                    self.files[path] = os.path.join(folder, name)

    def optional(self, name):
        path = os.path.join(self.dir, name)
        return read(path) if os.path.isfile(path) else None

    def zip(self):
        # the build under one root folder, byte for byte the same on every request
        out = io.BytesIO()
        with zipfile.ZipFile(out, "w", zipfile.ZIP_DEFLATED) as archive:
            for path in sorted(self.files):
                archive.writestr(zipfile.ZipInfo("MisfireBuild/" + path, (1980, 1, 1, 0, 0, 0)), read(self.files[path]))
        return out.getvalue()

    def blob(self, path):
        return gzip.compress(read(self.files[path]), mtime=0)

    def manifest(self, base):
        launcher, version = self.optional("Misfire-Launcher.exe"), self.optional("launcher.txt")
        files = []
        for path in sorted(self.files):
            data = read(self.files[path])
            files.append({"p": path, "h": sha256(data), "u": base + "files/" + quote(path) + ".gz",
                          "s": len(data), "z": len(self.blob(path))})
        return {"version": self.tag, "launcher": int(version) if version else 0,
                "launcherHash": sha256(launcher) if launcher else "", "files": files}

    def assets(self, base):
        made = [(self.zip_name(), self.zip()),
                ("manifest.json", json.dumps(self.manifest(base)).encode()),
                ("Misfire-Launcher.exe", self.optional("Misfire-Launcher.exe"))]
        return {name: data for name, data in made if data is not None}

    def zip_name(self):
        return "Misfire-" + self.tag + ".zip"


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        root, parts = self.server.root, unquote(self.path.split("?")[0]).strip("/").split("/")
        tags = sorted((t for t in os.listdir(root) if os.path.isdir(os.path.join(root, t))), key=natural)
        if parts == ["repos", self.server.owner, self.server.repo, "releases", "latest"] and tags:
            release = Release(root, tags[-1])
            base = "http://%s/download/%s/" % (self.headers["Host"], quote(release.tag))
            assets = [{"name": name, "size": len(data), "digest": "sha256:" + sha256(data),
                       "browser_download_url": base + quote(name)}
                      for name, data in release.assets(base).items()]
            notes = release.optional("notes.txt")
            return self.send(json.dumps({"tag_name": release.tag, "name": "Misfire " + release.tag,
                                         "body": notes.decode() if notes else "", "assets": assets}).encode())
        if len(parts) >= 3 and parts[0] == "download" and parts[1] in tags:
            release = Release(root, parts[1])
            base = "http://%s/download/%s/" % (self.headers["Host"], quote(release.tag))
            path = "/".join(parts[3:])
            if parts[2] == "files" and path.endswith(".gz") and path[:-3] in release.files:
                return self.send(release.blob(path[:-3]))
            data = release.assets(base).get("/".join(parts[2:]))
            if data is not None:
                return self.send(data)
        self.send_error(404)

    def send(self, data):
        self.send_response(200)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--root", required=True, help="the folder of releases")
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--owner", default="example-owner")
    parser.add_argument("--repo", default="misfire")
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.root, server.owner, server.repo = args.root, args.owner, args.repo
    print("GitHub stand-in: releases in %s at http://127.0.0.1:%d" % (args.root, args.port), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
