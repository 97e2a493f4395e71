#!/usr/bin/env python3
"""Stand-in for the TORDENO document service (its dms.php?p=api endpoint), for the test build.

Listens on 127.0.0.1 only and takes the multipart POST that src/LocalApi.cs sends: key, act
(getInfo or submitDoc), filename and file. The tokens, their state and the upload limits come
from tordeno.json beside this file (or TORDENO_SETTINGS); submitDoc stores each file in the
token's folder under the store folder (TORDENO_STORE, else $JALNOZO_ROOT/tordeno).
"""
import email.parser, email.policy, hashlib, json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
SETTINGS = json.load(open(os.environ.get("TORDENO_SETTINGS", os.path.join(HERE, "tordeno.json")), encoding="utf-8"))
STORE = os.environ.get("TORDENO_STORE") or os.path.join(os.environ.get("JALNOZO_ROOT", "/tmp"), "tordeno")


def size(s):
    mul = {"K": 1 << 10, "M": 1 << 20, "G": 1 << 30}.get(s[-1:].upper(), 1)
    return int(s.rstrip("KMGkmg")) * mul


def fields(content_type, body):
    msg = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
        b"Content-Type: " + content_type.encode() + b"\r\n\r\n" + body)
    out = {}
    for part in msg.iter_parts():
        data = part.get_payload(decode=True) or b""
        out[part.get_param("name", header="content-disposition")] = data if part.get_filename() else data.decode("utf-8")
    return out


def answer(f):
    token = SETTINGS["tokens"].get(f.get("key", ""))
    if token is None:
        return {"error": "100", "message": "Invalid token"}
    if token["status"] == "inactive":
        return {"error": "101", "message": "Upload is not enabled for this folder"}
    if token["status"] == "blocked":
        return {"error": "107", "message": "Account is blocked"}
    act = f.get("act")
    if act == "getInfo":
        return {"error": "0", "folder": token["folder"], "upload_max_filesize": SETTINGS["upload_max_filesize"],
                "post_max_size": SETTINGS["post_max_size"]}
    if act != "submitDoc":
        return {"error": "103", "message": "Unknown action"}
    data, name = f.get("file"), os.path.basename(f.get("filename", "").replace("\\", "/"))
    if not data or not name:
        return {"error": "104", "message": "Can not create document: empty file"}
    if len(data) > size(SETTINGS["upload_max_filesize"]):
        return {"error": "102", "message": "File is larger than " + SETTINGS["upload_max_filesize"]}
    folder = os.path.join(STORE, token["folder"])
    os.makedirs(folder, exist_ok=True)
    index_path = os.path.join(folder, "index.json")
    index = json.load(open(index_path, encoding="utf-8")) if os.path.exists(index_path) else []
    digest = hashlib.sha256(data).hexdigest()
    same = [d for d in index if d["sha256"] == digest]
    if same:
        return {"error": "104", "message": "Вече качени от същия файл: документ " + str(same[0]["id"]) + "."}
    stem, ext = os.path.splitext(name)
    stored, n = name, 1
    while os.path.exists(os.path.join(folder, stored)):
        stored, n = "%s (%d)%s" % (stem, n, ext), n + 1
    with open(os.path.join(folder, stored), "wb") as out:
        out.write(data)
    doc = {"id": len(index) + 1, "name": name, "stored": stored, "sha256": digest}
    index.append(doc)
    json.dump(index, open(index_path, "w", encoding="utf-8"), ensure_ascii=False, indent=1)
    return {"error": "0", "message": "Document created", "id": doc["id"]}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get("Content-Length", 0))
        body = self.rfile.read(length)
        if length > size(SETTINGS["post_max_size"]):
            return self.reply(413, "text/html", b"<html><body><h1>413 Request Entity Too Large</h1></body></html>")
        reply = answer(fields(self.headers.get("Content-Type", ""), body))
        self.reply(200, "application/json", json.dumps(reply, ensure_ascii=False).encode("utf-8"))

    def reply(self, code, kind, data):
        self.send_response(code)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else SETTINGS["port"]
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
