#!/usr/bin/env python3
"""Stands in for the Hive Workshop site (www.hiveworkshop.com) and for the program's update server.

python3 stubs/hivesite.py [--port P] [--data DIR] [--page-size N] [--rate N] [--update FILE --update-version V]
Follows ../shared/hive-site.md. Binds 127.0.0.1; the first stdout line is the root URL; runs until killed.

Data (DIR, default stubs/site beside this file):
  catalog.csv  repo,id,slug,name,category,author,rating,rating_count,downloads,views,comments,tags,file,thumb
               tags = tag ids joined by ';'; file = name under files/ (the download);
               thumb = image stem under files/: /data/thumbs/{id}_tn.jpg serves files/{thumb}_tn.jpg,
               /data/thumbs/{id}.jpg serves files/{thumb}.jpg (other extensions answer 404).
  tags.csv     id,group,name
Download token: the first 10 hex digits of sha1("hive:{id}"); a wrong token answers 403.
Author links: /members/{author lowercased, non-alphanumerics as '-'}.{crc32(author) % 1000}/.
Repository pages: ?page=n (default 1), any number of &tag=ID (resources carrying ANY of them),
&order=rating|downloads (descending; default catalog order); --page-size (default 4) per page.
"""
import argparse, csv, hashlib, html, math, os, re, sys, threading, time, zlib
from datetime import date
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote, urlsplit

A = None  # parsed arguments
ROWS, TAGS = [], []  # catalog rows (dicts), tags (dicts) in file order
BYID, TAGNAME = {}, {}  # id → row, tag id → name
E = lambda s: html.escape(str(s), quote=True)


def token(rid):
    return hashlib.sha1(f"hive:{rid}".encode()).hexdigest()[:10]


def size_text(n):
    if n < 1024:
        return f"{n} bytes"
    for unit in ("KB", "MB", "GB"):
        n /= 1024.0
        if n < 1024 or unit == "GB":
            return f"{n:.1f} {unit}"


def fpath(name):
    return os.path.join(A.data, "files", name)


def block(r):
    author = r["author"]
    member = re.sub(r"[^a-z0-9]+", "-", author.lower()).strip("-") + f".{zlib.crc32(author.encode()) % 1000}"
    tags = "".join(f'<li><a data-tag="{E(t)}" href="/repositories/{E(r["repo"])}/?tag={E(t)}">{E(TAGNAME.get(t, t))}</a></li>'
                   for t in r["tags"].split(";") if t)
    return (f'<div class="resource" data-id="{E(r["id"])}" data-category="{E(r["category"])}">\n'
            f'  <a class="resource-title" href="/threads/{E(r["slug"])}.{E(r["id"])}/">{E(r["name"])}</a>\n'
            f'  <a class="resource-author" href="/members/{E(member)}/">{E(author)}</a>\n'
            f'  <img class="resource-thumb" src="/data/thumbs/{E(r["id"])}_tn.jpg">\n'
            f'  <span class="resource-rating" data-count="{int(r["rating_count"]):,}">{float(r["rating"]):.2f}</span>\n'
            f'  <dl class="resource-stats">\n'
            f'    <dt>Downloads</dt><dd>{int(r["downloads"]):,}</dd><dt>Views</dt><dd>{int(r["views"]):,}</dd>\n'
            f'    <dt>Comments</dt><dd>{int(r["comments"]):,}</dd><dt>Size</dt><dd>{size_text(os.path.getsize(fpath(r["file"])))}</dd>\n'
            f'  </dl>\n'
            f'  <ul class="resource-tags">{tags}</ul>\n'
            f'</div>\n')


def doc(title, body):
    return (f'<!DOCTYPE html>\n<html><head><meta charset="utf-8"><title>{E(title)} | Hive</title></head>\n'
            f'<body>\n{body}</body></html>\n')


def repo_page(key, q):
    rows = [r for r in ROWS if r["repo"] == key]
    if not rows:
        return None
    want = set(q.get("tag", []))
    if want:
        rows = [r for r in rows if want & set(r["tags"].split(";"))]
    order = (q.get("order") or [""])[0]
    if order in ("rating", "downloads"):
        rows.sort(key=lambda r: float(r[order]), reverse=True)
    try:
        page = max(1, int((q.get("page") or ["1"])[0]))
    except ValueError:
        page = 1
    size = A.page_size
    last = max(1, math.ceil(len(rows) / size))
    keep = "".join(f"&amp;tag={E(t)}" for t in q.get("tag", [])) + (f"&amp;order={E(order)}" if order else "")
    nav = " ".join(f'<a class="page" href="/repositories/{E(key)}/?page={n}{keep}">{n}</a>' for n in range(1, last + 1))
    groups = {}
    for t in TAGS:
        groups.setdefault(t["group"], []).append(
            f'  <label><input type="checkbox" name="tag" value="{E(t["id"])}"> {E(t["name"])}</label>\n')
    panel = "".join(f'<div class="tag-group" data-group="{E(g)}">\n{"".join(ls)}</div>\n' for g, ls in groups.items())
    body = "".join(block(r) for r in rows[(page - 1) * size: page * size])
    return doc(key, f'<h1>{E(key)}</h1>\n{body}<nav class="pagination">{nav}</nav>\n{panel}')


def resource_page(r):
    return doc(r["name"], block(r) +
               f'<a class="button download" href="/bundles/{E(r["slug"])}.{E(r["id"])}/download?token={token(r["id"])}">Download</a>\n'
               f'<a class="button download-alt" href="/attachments/{E(quote(r["file"]))}.{E(r["id"])}/">Mirror</a>\n')


def manifest(root):
    with open(A.update, "rb") as f:
        digest = hashlib.sha256(f.read()).hexdigest()
    name = quote(os.path.basename(A.update))
    day = date.fromtimestamp(os.path.getmtime(A.update)).isoformat()
    return (f"version={A.update_version}\nurl={root}/update/{name}\nurl_alt={root}/update/{name}?alt=1\n"
            f"sha256={digest}\nnotes=版本 {A.update_version} 的更新说明：修正下载与出图的若干问题\ndate={day}\n")


class Rate:
    lock, second, count = threading.Lock(), 0, 0

    @classmethod
    def over(cls):
        with cls.lock:
            now = int(time.time())
            if now != cls.second:
                cls.second, cls.count = now, 0
            cls.count += 1
            return cls.count > A.rate


class Handler(BaseHTTPRequestHandler):
    server_version = "HiveStub/1.0"

    def log_message(self, *args):
        pass

    def do_HEAD(self):
        self.do_GET(head=True)

    def do_GET(self, head=False):
        self.head = head
        if A.rate and Rate.over():
            return self.answer(429, b"Too Many Requests\n", "text/plain", {"Retry-After": "1"})
        u = urlsplit(self.path)
        path, q = unquote(u.path), parse_qs(u.query, keep_blank_values=True)
        m = re.fullmatch(r"/repositories/([^/]+)/?", path)
        if m:
            page = repo_page(m.group(1), q)
            return self.html(page) if page else self.nf()
        m = re.fullmatch(r"/(?:threads|resources|bundles)/[^/]*\.(\d+)/?", path)
        if m and m.group(1) in BYID:
            return self.html(resource_page(BYID[m.group(1)]))
        m = re.fullmatch(r"/bundles/[^/]*\.(\d+)/download", path)
        if m and m.group(1) in BYID:
            r = BYID[m.group(1)]
            if (q.get("token") or [""])[0] != token(r["id"]):
                return self.answer(403, b"Forbidden: bad token\n", "text/plain")
            return self.file(fpath(r["file"]), "application/octet-stream", r["file"])
        m = re.fullmatch(r"/attachments/(.+)\.(\d+)/?", path)
        if m and m.group(2) in BYID and BYID[m.group(2)]["file"] == m.group(1):
            return self.file(fpath(m.group(1)), "application/octet-stream", m.group(1))
        m = re.fullmatch(r"/data/thumbs/(\d+)(_tn)?\.jpg", path)
        if m and m.group(1) in BYID:
            return self.file(fpath(BYID[m.group(1)]["thumb"] + (m.group(2) or "") + ".jpg"), "image/jpeg")
        if A.update and path == "/update/manifest.txt":
            return self.answer(200, manifest(f"http://127.0.0.1:{self.server.server_port}").encode(), "text/plain; charset=utf-8")
        if A.update and path == "/update/" + os.path.basename(A.update):
            return self.file(A.update, "application/octet-stream", os.path.basename(A.update))
        self.nf()

    def nf(self):
        self.answer(404, doc("Not Found", "<h1>Not Found</h1>\n").encode(), "text/html; charset=utf-8")

    def html(self, text):
        self.answer(200, text.encode(), "text/html; charset=utf-8")

    def answer(self, code, data, ctype, headers=None):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        self.end_headers()
        if not self.head:
            self.wfile.write(data)

    def file(self, fp, ctype, attach=None):
        if not os.path.isfile(fp):
            return self.nf()
        with open(fp, "rb") as f:
            data = f.read()
        n, code, hdr = len(data), 200, {"Accept-Ranges": "bytes"}
        if attach:
            hdr["Content-Disposition"] = f'attachment; filename="{attach}"'
        m = re.fullmatch(r"bytes=(\d+)-(\d*)", self.headers.get("Range", "").strip())
        if m:
            a = int(m.group(1))
            b = min(int(m.group(2)) if m.group(2) else n - 1, n - 1)
            if a >= n or a > b:
                return self.answer(416, b"", ctype, {"Content-Range": f"bytes */{n}"})
            code, data, hdr["Content-Range"] = 206, data[a:b + 1], f"bytes {a}-{b}/{n}"
        self.answer(code, data, ctype, hdr)


class Server(ThreadingHTTPServer):
    daemon_threads = True

    def handle_error(self, request, client_address):
        pass  # a client that hangs up mid-download is not an error here


def main():
    global A, ROWS, TAGS, BYID, TAGNAME
    p = argparse.ArgumentParser(description="Hive Workshop site and update server stand-in")
    p.add_argument("--port", type=int, default=8765)
    p.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "site"))
    p.add_argument("--page-size", type=int, default=4)
    p.add_argument("--rate", type=int, default=0)
    p.add_argument("--update")
    p.add_argument("--update-version")
    A = p.parse_args()
    if bool(A.update) != bool(A.update_version):
        p.error("--update and --update-version go together")
    with open(os.path.join(A.data, "catalog.csv"), encoding="utf-8", newline="") as f:
        ROWS = list(csv.DictReader(f))
    with open(os.path.join(A.data, "tags.csv"), encoding="utf-8", newline="") as f:
        TAGS = list(csv.DictReader(f))
    BYID = {r["id"]: r for r in ROWS}
    TAGNAME = {t["id"]: t["name"] for t in TAGS}
    srv = Server(("127.0.0.1", A.port), Handler)
    print(f"http://127.0.0.1:{srv.server_port}", flush=True)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
