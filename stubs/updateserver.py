#!/usr/bin/env python3
"""Stand-in for the vendor's update web server, which can't be had here.

It answers the two pages that the iUpdate service calls:
  GET  /myweb/iupdate.php?f=qrymaxver&pcid=..&prog[]=..&version[]=..&serial[]=..  (newest versions)
  POST /myweb/imessage.php                                                        (messages, files)
and serves the update files themselves under /data/<name>.
Answers are computed from catalog.json beside this file; the update files are in data/ beside it.
Messages are stored in messages/<msgid>/ beside it: fields.txt and the files received.

    python3 updateserver.py [port]        (listens on 127.0.0.1, port 80 by default)
"""
import hashlib, http.server, json, os, re, sys, urllib.parse, uuid
from email.parser import BytesParser

HERE = os.path.dirname(os.path.abspath(__file__))
DATA = os.path.join(HERE, "data")
STORE = os.path.join(HERE, "messages")


def version_key(v):
    return [int(n) for n in re.findall(r"\d+", v)]


def query_answer(q, host):
    with open(os.path.join(HERE, "catalog.json"), encoding="utf-8") as f:
        catalog = json.load(f)
    lines = []
    progs, versions, serials = q.get("prog[]", []), q.get("version[]", []), q.get("serial[]", [])
    for i, prog in enumerate(progs):
        entry = catalog.get(prog)
        if entry is None:
            lines.append("ERRORSTR[%d]=Unknown program %s" % (i, prog))
            continue
        version = versions[i] if i < len(versions) else ""
        if version_key(entry["version"]) <= version_key(version):
            continue
        lines += ["PROG[%d]=%s" % (i, prog), "OK[%d]=%s" % (i, entry["version"])]
        if i < len(serials) and serials[i] in entry["serials"]:
            lines.append("LICENSE[%d]=%s" % (i, entry["license"]))
            for k, fd in enumerate(entry["files"]):
                # "single": the one-file form, with no file index: URL[i]=...
                at = "[%d]" % i if entry.get("single") else "[%d][%d]" % (i, k)
                lines.append("URL%s=http://%s/data/%s" % (at, host, urllib.parse.quote(fd["data"])))
                lines.append("FILE%s=%s" % (at, fd["name"]))
                if fd.get("dest"):
                    lines.append("DEST%s=%s" % (at, fd["dest"]))
                lines.append("DATE%s=%s" % (at, fd["date"]))
            for j, cmd in enumerate(entry.get("exec", [])):
                lines.append("EXEC[%d][%d]=%s" % (i, j, cmd))
    if not q.get("pcid", [""])[0]:
        lines.append("PCID=%s" % uuid.uuid4().hex)
    return lines


def read_form(headers, body):
    """Returns (fields, files) of an urlencoded or multipart/form-data body."""
    ctype = headers.get("Content-Type", "")
    if ctype.startswith("multipart/form-data"):
        msg = BytesParser().parsebytes(b"Content-Type: " + ctype.encode() + b"\r\n\r\n" + body)
        fields, files = {}, {}
        for part in msg.get_payload():
            name = part.get_param("name", header="content-disposition")
            data = part.get_payload(decode=True)
            if part.get_filename() is not None:
                files[name] = (re.split(r"[\\/]", part.get_filename())[-1], data)
            else:
                fields[name] = data.decode("utf-8")
        return fields, files
    q = urllib.parse.parse_qs(body.decode("ascii"), keep_blank_values=True)
    return {k: v[0] for k, v in q.items()}, {}


def message_answer(fields, files):
    lines = []
    if not fields.get("pcid"):
        lines.append("PCID=%s" % uuid.uuid4().hex)
    os.makedirs(STORE, exist_ok=True)
    msgid = fields.get("msgid")
    if not msgid:
        used = [int(d) for d in os.listdir(STORE) if d.isdigit()]
        msgid = str(max(used, default=0) + 1)
        lines.append("MSGID=%s" % msgid)
    folder = os.path.join(STORE, os.path.basename(msgid))
    os.makedirs(folder, exist_ok=True)
    with open(os.path.join(folder, "fields.txt"), "a", encoding="utf-8") as f:
        for k, v in fields.items():
            f.write("%s=%s\n" % (k, v))
    stored = True
    for name, data in files.values():
        if hashlib.sha1(data).hexdigest().upper() != fields.get("HASHUSRFILE"):
            stored = False
            continue
        with open(os.path.join(folder, name), "wb") as f:
            f.write(data)
    if stored:
        lines.append("OK")
    return lines


class Handler(http.server.BaseHTTPRequestHandler):
    def answer(self, code, body, ctype="text/plain; charset=utf-8"):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        if url.path == "/myweb/iupdate.php":
            q = urllib.parse.parse_qs(url.query, keep_blank_values=True)
            if q.get("f", [""])[0] != "qrymaxver":
                return self.answer(400, b"unknown function\r\n")
            lines = query_answer(q, self.headers.get("Host", self.server.server_address[0]))
            return self.answer(200, "".join(l + "\r\n" for l in lines).encode("utf-8"))
        if url.path.startswith("/data/"):
            path = os.path.join(DATA, os.path.basename(urllib.parse.unquote(url.path)))
            if os.path.isfile(path):
                with open(path, "rb") as f:
                    return self.answer(200, f.read(), "application/octet-stream")
        self.answer(404, b"not found\r\n")

    def do_POST(self):
        if urllib.parse.urlsplit(self.path).path != "/myweb/imessage.php":
            return self.answer(404, b"not found\r\n")
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        fields, files = read_form(self.headers, body)
        lines = message_answer(fields, files) if fields.get("f") == "1" else []
        self.answer(200, "".join(l + "\r\n" for l in lines).encode("utf-8"))


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 80
    http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
