"""Stand-in for the shop and the catalogue REST API, which can't be had here.

Serves on 127.0.0.1:5000 the calls that myapilib's ApiHelper (UseLocalHost) and the shop logins
and downloads of ExtractLibrary and LoginLibrary make. Its data is an in-memory SQLite database
built at each start from seed.sql beside this file; a product's archive is zipped from its rows.
Start: python3 stubs/server.py   Setting: STUB_SCHEMA_PASSWORD (default "schema") for /schema.
"""
import datetime
import http.cookies
import io
import json
import os
import secrets
import sqlite3
import struct
import threading
import urllib.parse
import zipfile
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HOST, PORT = "127.0.0.1", 5000
BASE_URL = f"http://localhost:{PORT}"
SCHEMA_PASSWORD = os.environ.get("STUB_SCHEMA_PASSWORD", "schema")

db = sqlite3.connect(":memory:", check_same_thread=False)
with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "seed.sql"), encoding="utf-8") as seed:
    db.executescript(seed.read())
db_lock = threading.Lock()
sessions = {}  # session token -> email


def query(sql, params=()):
    with db_lock:
        return db.execute(sql, params).fetchall()


def build_zip(product_id):
    """The product's archive; fixed dates keep its bytes, and so file_size, the same each time."""
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as archive:
        for path, content in query("SELECT path, content FROM product_files WHERE product_id = ? ORDER BY rowid", (product_id,)):
            archive.writestr(zipfile.ZipInfo(path, (2024, 1, 1, 0, 0, 0)), content.encode("utf-8"))
    return buffer.getvalue()


def thumbnail(product_id, size=64):
    """A plain PNG whose colour is made from the product id."""
    colour = bytes(((product_id * 67) % 256, (product_id * 131) % 256, (product_id * 199) % 256))
    rows = b"".join(b"\x00" + colour * size for _ in range(size))

    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))

    header = struct.pack(">IIBBBBB", size, size, 8, 2, 0, 0, 0)
    return b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", header) + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b"")


def product_json(row):
    product_id, name, category, material, renderer, style_index, is_pro = row
    return {"id": product_id, "name": name, "category": category, "material": material, "renderer": renderer,
            "style_index": style_index, "is_pro": is_pro, "image_url": f"{BASE_URL}/images/{product_id}.png",
            "file_url": f"{BASE_URL}/download/{product_id}", "file_size": len(build_zip(product_id))}


def schema_columns():
    tables = [name for (name,) in query("SELECT name FROM sqlite_master WHERE type = 'table'")]
    return {table: [column[1] for column in query(f'PRAGMA table_info("{table}")')] for table in tables}


def plan_problem(email):
    """Why this user may not download now, or None."""
    expires, downloads_left = query("SELECT expires, downloads_left FROM users WHERE email = ?", (email,))[0]
    if expires < datetime.date.today().isoformat():
        return f"Your subscription plan expired on {expires}."
    if downloads_left <= 0:
        return "You have reached your download limit for this plan."
    return None


class Handler(BaseHTTPRequestHandler):
    def send(self, status, body, content_type="text/plain; charset=utf-8", headers=()):
        if isinstance(body, str):
            body = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(body)

    def session_email(self):
        cookie = http.cookies.SimpleCookie(self.headers.get("Cookie", ""))
        return sessions.get(cookie["session"].value) if "session" in cookie else None

    def do_POST(self):
        if urllib.parse.urlsplit(self.path).path != "/account/loginCheck":
            return self.send(404, "Not found")
        length = int(self.headers.get("Content-Length", 0))
        form = urllib.parse.parse_qs(self.rfile.read(length).decode("utf-8"))
        email, password = form.get("email", [""])[0], form.get("password", [""])[0]
        if not query("SELECT 1 FROM users WHERE email = ? AND password = ?", (email, password)):
            return self.send(401, "Wrong email or password.")
        token = secrets.token_hex(16)
        sessions[token] = email
        self.send(200, "Logged in.", headers=[("Set-Cookie", f"session={token}; Path=/; HttpOnly")])

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        args = urllib.parse.parse_qs(url.query)
        arg = lambda name, default="": args.get(name, [default])[0]
        path = url.path

        if path == "/api/categories/formatted":
            return self.send(200, "\n".join(f"{i};{name}" for i, name in query("SELECT id, name FROM categories ORDER BY id")))

        if path == "/schema":
            if arg("password") != SCHEMA_PASSWORD:
                return self.send(401, "Wrong password.")
            return self.send(200, ";\n".join(sql for (sql,) in query("SELECT sql FROM sqlite_master WHERE type = 'table'")) + ";")

        if path == "/api/products/batch":
            ids = [int(i) for i in args.get("productIds", []) if i.isdigit()]
            rows = query(
                "SELECT p.id, p.name, c.name, p.material, p.renderer, p.style_index, p.is_pro FROM products p "
                f"JOIN categories c ON c.id = p.category_id WHERE p.id IN ({','.join('?' * len(ids))}) ORDER BY p.id", ids)
            if not rows:
                return self.send(404, "No products found.")
            return self.send(200, json.dumps([product_json(row) for row in rows]), "application/json")

        if path == "/api/products/filtered":
            sql, params = "SELECT id, name FROM products WHERE 1 = 1", []
            for column, value in (("material", arg("mtr")), ("renderer", arg("rnr"))):
                if value:
                    sql += f" AND {column} = ?"
                    params.append(value)
            for column, value in (("style_index", arg("styleIndex", "0")), ("category_id", arg("ctg_id", "0"))):
                if int(value) != 0:
                    sql += f" AND {column} = ?"
                    params.append(int(value))
            if arg("isProValue", "0") == "1":
                sql += " AND is_pro = 1"
            keywords = [k.lower() for k in args.get("keyword", [])]
            ids = [i for i, name in query(sql + " ORDER BY id", params) if all(k in name.lower() for k in keywords)]
            return self.send(200, ",".join(map(str, ids)))

        if path == "/api/records/fetch":
            table, column = arg("tableName"), arg("columnName")
            if column not in schema_columns().get(table, []):
                return self.send(400, "Unknown table or column.")
            return self.send(200, json.dumps([value for (value,) in query(f'SELECT "{column}" FROM "{table}"')]), "application/json")

        if path == "/api/UserPlan/plan-details":
            rows = query("SELECT email, plan, expires, downloads_left FROM users WHERE email = ?", (arg("email"),))
            if not rows:
                return self.send(404, "User not found.")
            return self.send(200, json.dumps(dict(zip(("email", "plan", "expires", "downloads_left"), rows[0]))), "application/json")

        if path == "/products/":
            if self.session_email() is None:
                return self.send(401, "You must log in first.")
            return self.send(200, "<html><body>Products</body></html>", "text/html; charset=utf-8")

        if path.startswith("/download/"):
            email = self.session_email()
            if email is None:
                return self.send(200, "you must log in first!")
            product_id = path[len("/download/"):]
            if not product_id.isdigit() or not query("SELECT 1 FROM products WHERE id = ?", (int(product_id),)):
                return self.send(404, "No such product.")
            problem = plan_problem(email)
            if problem:
                page = f"<html><head><title>Download unavailable</title></head><body><p>{problem}</p></body></html>"
                return self.send(200, page, "text/html; charset=utf-8")
            with db_lock:
                db.execute("UPDATE users SET downloads_left = downloads_left - 1 WHERE email = ?", (email,))
            return self.send(200, build_zip(int(product_id)), "application/zip")

        if path.startswith("/images/") and path.endswith(".png"):
            product_id = path[len("/images/"):-len(".png")]
            if not product_id.isdigit() or not query("SELECT 1 FROM products WHERE id = ?", (int(product_id),)):
                return self.send(404, "No such product.")
            return self.send(200, thumbnail(int(product_id)), "image/png")

        self.send(404, "Not found")


if __name__ == "__main__":
    print(f"Stub shop and catalogue API on http://{HOST}:{PORT}", flush=True)
    ThreadingHTTPServer((HOST, PORT), Handler).serve_forever()
