#!/usr/bin/env python3
# STAND-IN for the pattern "registry" server (an outside HTTPS server that can't be had
# here). It serves what PatternManagerRegistryImpl and FormInstaller ask of it, over HTTPS
# (TLS 1.2 or later, as the client sets SecurityProtocolType.Tls12) and behind HTTP Basic auth
# that answers 401 first (the client does not send credentials pre-emptively):
#   GET  /formidable/registry/                       TestConnection: 200 with credentials, else 401
#   GET  /formidable/registry/rpc.php?action=listapps    the application ids (folders of the apps folder)
#   GET  ...?action=fetchapp&appid=X[&appVersion=N]      304 if N is current, else XML of base64 files
#                                                        (config.xml, background.eps.tar.gz packed here)
#   POST ...?action=allocate&appid=&host=&label=&copies=[&pages=][&appVersion=]
#                                                        page addresses from a per-app counter kept in
#                                                        the state folder; 410 when the range is used up
#   GET  ...?action=registerprintprocessor&version=      recorded in <state>/registrations.log
#   POST ...?action=uploadmultioverlaydata               multipart parts kept in the uploads folder
#   GET  ...?action=fetchlicense / fetchNeolicense       always 403: it hands out no licence
# Python 3 standard library only. Listens on 127.0.0.1. Every request is logged to stderr.
# Usage: registry.py --user U --password P [--port 8443] [--apps DIR] [--state DIR] [--uploads DIR]
#                    [--cert FILE --key FILE]   (or the REGISTRY_* environment variables, see below)

import argparse
import base64
import datetime
import gzip
import hmac
import io
import json
import os
import re
import signal
import ssl
import sys
import tarfile
import threading
import time
import urllib.parse
import uuid
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import quoteattr

HERE = os.path.dirname(os.path.abspath(__file__))
REGISTRY_PATH = "/formidable/registry/"
RPC_PATH = REGISTRY_PATH + "rpc.php"
REALM = "registry"
MAX_BODY = 256 * 1024 * 1024

# Per-application settings, each an optional one-line file in the application's folder.
DEFAULT_VERSION = 1       # "version":  the application's version (X-LANTARIA-version)
DEFAULT_RANGE = 1000      # "range":    how many page addresses the application may hand out
DEFAULT_BASE = "1.0.0.0"  # "base":     the first page address, a.b.c.d
DEFAULT_BOOKSIZE = 100    # "booksize": pages in one book; one copy never straddles two books

# App ids are also folder and file names on the client (apps/<id>/, appConfigs/app_<id>.xml, whose
# id FormInstaller.FilterApps reads back after the last '_'), and it puts them into URLs unencoded.
APP_ID_RE = re.compile(r"^[A-Za-z0-9][A-Za-z0-9.-]*$")
BACKGROUND_RE = re.compile(r"^background\.([1-9][0-9]*)\.eps$")
UPLOAD_NAME_RE = re.compile(r"^[A-Za-z0-9][A-Za-z0-9.-]*$")
ADDRESS_RE = re.compile(r"^[0-9]+\.[0-9]+\.[0-9]+\.[0-9]+$")


def log(msg):
    sys.stderr.write("%s registry: %s\n" % (time.strftime("%Y-%m-%d %H:%M:%S"), msg))
    sys.stderr.flush()


class RequestError(Exception):
    """An answer other than 200, raised from inside an action."""

    def __init__(self, status, text, headers=None, close=False):
        super().__init__(text)
        self.status = status
        self.text = text
        self.headers = headers or {}
        self.close = close


def write_atomic(path, data):
    tmp = "%s.tmp.%d.%d" % (path, os.getpid(), threading.get_ident())
    with open(tmp, "wb") as f:
        f.write(data)
    os.replace(tmp, path)


def read_setting(folder, name, default, conv):
    path = os.path.join(folder, name)
    if not os.path.isfile(path):
        return default
    with open(path, encoding="utf-8") as f:
        text = f.read().strip()
    try:
        return conv(text)
    except ValueError:
        raise RequestError(500, "bad %s file for application %s: %r\n" % (name, os.path.basename(folder), text))


class App:
    """One application, read afresh from its folder on every request so that edits apply at once."""

    def __init__(self, registry, app_id):
        self.id = app_id
        self.dir = os.path.join(registry.apps_dir, app_id)
        self.config_file = os.path.join(self.dir, "config.xml")
        self.version = read_setting(self.dir, "version", DEFAULT_VERSION, int)
        self.range = read_setting(self.dir, "range", DEFAULT_RANGE, int)
        self.booksize = read_setting(self.dir, "booksize", DEFAULT_BOOKSIZE, int)
        self.base = read_setting(self.dir, "base", DEFAULT_BASE, self.parse_address)
        if self.booksize < 1 or self.range < 0:
            raise RequestError(500, "bad range or booksize for application %s\n" % app_id)
        try:
            root = ET.parse(self.config_file).getroot()
        except (ET.ParseError, OSError) as e:
            raise RequestError(500, "config.xml of application %s is unreadable: %s\n" % (app_id, e))
        # The first element of each name anywhere in the document, as FormConfig reads it ("//Pages").
        pages = root.find(".//Pages")
        try:
            self.pages = int(pages.text.strip()) if pages is not None and (pages.text or "").strip() else 0
        except ValueError:
            raise RequestError(500, "config.xml of application %s: <Pages> is not a number\n" % app_id)
        ptype = root.find(".//PatternType")
        self.copied = ptype is not None and ptype.text == "copied"

    @staticmethod
    def parse_address(text):
        if not ADDRESS_RE.match(text):
            raise ValueError(text)
        return [int(p) for p in text.split(".")]

    def backgrounds(self):
        """The background pages background.N.eps of the folder, in page order."""
        found = []
        for name in os.listdir(self.dir):
            m = BACKGROUND_RE.match(name)
            if m and os.path.isfile(os.path.join(self.dir, name)):
                found.append((int(m.group(1)), name))
        return [name for _, name in sorted(found)]

    def modified(self):
        paths = [self.config_file, os.path.join(self.dir, "version")]
        paths += [os.path.join(self.dir, n) for n in self.backgrounds()]
        return int(max(os.path.getmtime(p) for p in paths if os.path.isfile(p)))

    def background_archive(self, mtime):
        """background.eps.tar.gz: a plain ustar archive of background.N.eps (flat member names, as
        FormInstaller extracts it straight into the form's folder and names background.N.eps), then
        gzip (ZipUtils.GZipExtractFile)."""
        tar_buf = io.BytesIO()
        with tarfile.open(fileobj=tar_buf, mode="w", format=tarfile.USTAR_FORMAT) as tar:
            for name in self.backgrounds():
                path = os.path.join(self.dir, name)
                with open(path, "rb") as f:
                    data = f.read()
                info = tarfile.TarInfo(name)
                info.size = len(data)
                info.mode = 0o644
                info.mtime = int(os.path.getmtime(path))
                info.type = tarfile.REGTYPE
                tar.addfile(info, io.BytesIO(data))
        gz_buf = io.BytesIO()
        with gzip.GzipFile(filename="background.eps.tar", mode="wb", fileobj=gz_buf, mtime=mtime) as gz:
            gz.write(tar_buf.getvalue())
        return gz_buf.getvalue()


class Registry:
    def __init__(self, apps_dir, state_dir, uploads_dir, user, password):
        self.apps_dir = os.path.abspath(apps_dir)
        self.state_dir = os.path.abspath(state_dir)
        self.uploads_dir = os.path.abspath(uploads_dir)
        self.counters_dir = os.path.join(self.state_dir, "counters")
        self.allocations_log = os.path.join(self.state_dir, "allocations.log")
        self.registrations_log = os.path.join(self.state_dir, "registrations.log")
        self.user = user
        self.password = password
        self.lock = threading.Lock()
        self.warned = set()
        for d in (self.state_dir, self.counters_dir, self.uploads_dir):
            os.makedirs(d, exist_ok=True)
        if not os.path.isdir(self.apps_dir):
            raise SystemExit("registry: apps folder %s does not exist" % self.apps_dir)
        self.allocated = self.load_allocated()

    # --- state ----------------------------------------------------------------------------
    def load_allocated(self):
        """Every pattern id handed out so far (from allocations.log), to tell uploads apart."""
        ids = set()
        if os.path.isfile(self.allocations_log):
            with open(self.allocations_log, encoding="utf-8") as f:
                for line in f:
                    try:
                        ids.update(json.loads(line).get("patterns", []))
                    except ValueError:
                        pass
        return ids

    def append_line(self, path, record):
        with self.lock:
            with open(path, "a", encoding="utf-8") as f:
                f.write(json.dumps(record, ensure_ascii=False) + "\n")

    def counter_file(self, app_id):
        return os.path.join(self.counters_dir, app_id)

    def read_counter(self, app_id):
        path = self.counter_file(app_id)
        if not os.path.isfile(path):
            return 0
        with open(path, encoding="utf-8") as f:
            return int(f.read().strip() or "0")

    # --- applications ---------------------------------------------------------------------
    def warn_once(self, text):
        if text not in self.warned:
            self.warned.add(text)
            log(text)

    def app_ids(self):
        ids = []
        for name in sorted(os.listdir(self.apps_dir)):
            folder = os.path.join(self.apps_dir, name)
            if not os.path.isdir(folder):
                continue
            if not APP_ID_RE.match(name):
                self.warn_once("skipping folder %r: not a usable application id (letters, digits, '.', '-')" % name)
                continue
            if not os.path.isfile(os.path.join(folder, "config.xml")):
                self.warn_once("skipping folder %r: it has no config.xml" % name)
                continue
            ids.append(name)
        return ids

    def app(self, app_id):
        if not app_id:
            raise RequestError(400, "appid is missing\n")
        if app_id not in self.app_ids():
            raise RequestError(404, "no application %s\n" % app_id)
        return App(self, app_id)

    # --- actions --------------------------------------------------------------------------
    def listapps(self, req, q, body):
        ids = self.app_ids()
        return 200, "".join(i + "\n" for i in ids).encode("utf-8"), {"Content-Type": "text/plain; charset=utf-8"}

    def fetchapp(self, req, q, body):
        app = self.app(q.get("appid", ""))
        have = version_param(q)
        modified = app.modified()
        modified_text = datetime.datetime.fromtimestamp(modified, datetime.timezone.utc).strftime("%Y-%m-%d %H:%M:%S")
        headers = {"X-LANTARIA-version": str(app.version), "X-LANTARIA-modified": modified_text}
        if have is not None and have == app.version:
            req.note = "%s v%d is current" % (app.id, app.version)
            return 304, b"", headers
        backgrounds = app.backgrounds()
        if app.pages and len(backgrounds) != app.pages:
            self.warn_once("warning: application %s has <Pages>%d</Pages> but %d background page(s) %s"
                           % (app.id, app.pages, len(backgrounds), backgrounds))
        with open(app.config_file, "rb") as f:
            files = [("config.xml", f.read()), ("background.eps.tar.gz", app.background_archive(modified))]
        out = ['<?xml version="1.0" encoding="UTF-8"?>\n',
               "<Application id=%s version=%s modified=%s>\n"
               % (quoteattr(app.id), quoteattr(str(app.version)), quoteattr(modified_text))]
        for name, data in files:
            out.append("  <File name=%s>%s</File>\n" % (quoteattr(name), base64.b64encode(data).decode("ascii")))
        out.append("</Application>\n")
        headers["X-LANTARIA-filename"] = "%s-v%d.xml" % (app.id, app.version)
        headers["Content-Type"] = "text/xml; charset=utf-8"
        req.note = "%s v%d (%d background page(s)) to a client %s" % (
            app.id, app.version, len(backgrounds), "at v%d" % have if have else "without it")
        return 200, "".join(out).encode("utf-8"), headers

    def allocate(self, req, q, body):
        if req.command != "POST":
            raise RequestError(405, "allocate takes POST\n", {"Allow": "POST"})
        app = self.app(q.get("appid", ""))
        copies = int_param(q, "copies", 1)
        pages = int_param(q, "pages", None)
        if pages is None:
            pages = app.pages if app.pages > 0 else 1
        their_version = version_param(q)
        if their_version is not None and their_version != app.version:
            raise RequestError(412, "application %s is at version %d, the client has %d\n"
                               % (app.id, app.version, their_version))
        if copies < 1 or pages < 1:
            raise RequestError(409, "copies and pages must be at least 1\n")
        if pages > app.booksize:
            raise RequestError(409, "%d pages do not fit in a book of %d pages\n" % (pages, app.booksize))
        form = urllib.parse.parse_qs(body.decode("utf-8", "replace"), keep_blank_values=True)
        labels = form.get("label[]") or ([q["label"]] if "label" in q else [])
        # A copied form prints the same pattern on every copy: one id whatever the count.
        count = 1 if app.copied else copies
        with self.lock:
            offset = self.read_counter(app.id)
            starts = []
            for _ in range(count):
                if offset % app.booksize + pages > app.booksize:
                    offset = (offset // app.booksize + 1) * app.booksize
                if offset + pages > app.range:
                    raise RequestError(410, "application %s has no more patterns: %d of its %d page addresses "
                                       "are left; %d copies of %d pages were asked for (a copy never "
                                       "straddles two books of %d pages)\n"
                                       % (app.id, max(app.range - self.read_counter(app.id), 0), app.range,
                                          count, pages, app.booksize))
                starts.append(offset)
                offset += pages
            ids = [self.address(app, s) for s in starts]
            write_atomic(self.counter_file(app.id), ("%d\n" % offset).encode("ascii"))
            key = uuid.uuid4().hex
            stamp = datetime.datetime.now(datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")
            with open(self.allocations_log, "a", encoding="utf-8") as f:
                f.write(json.dumps({"time": stamp, "key": key, "app": app.id, "version": app.version,
                                    "user": req.user, "client": req.client_address[0], "host": q.get("host", ""),
                                    "labels": labels, "copies": copies, "pages": pages,
                                    "patterns": ids}, ensure_ascii=False) + "\n")
            self.allocated.update(ids)
        req.note = "%s: %s (%d page(s) each), next offset %d of %d" % (app.id, "|".join(ids), pages, offset, app.range)
        text = "pattern:%s\nsize:%d\nkey:%s\ntimestamp:%s\n" % ("|".join(ids), pages, key, stamp)
        return 200, text.encode("utf-8"), {"Content-Type": "text/plain; charset=utf-8"}

    @staticmethod
    def address(app, offset):
        book, page = divmod(offset, app.booksize)
        a, b, c, d = app.base
        return "%d.%d.%d.%d" % (a, b, c + book, d + page)

    def registerprintprocessor(self, req, q, body):
        record = {"time": datetime.datetime.now(datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ"),
                  "user": req.user, "client": req.client_address[0], "version": q.get("version", ""),
                  "agent": req.headers.get("User-Agent", "")}
        self.append_line(self.registrations_log, record)
        req.note = "print processor version %s registered" % record["version"]
        return 200, b"registered\n", {"Content-Type": "text/plain; charset=utf-8"}

    def uploadmultioverlaydata(self, req, q, body):
        if req.command != "POST":
            raise RequestError(405, "uploadmultioverlaydata takes POST\n", {"Allow": "POST"})
        ctype = req.headers.get("Content-Type", "")
        m = re.search(r'boundary="?([^";]+)"?', ctype)
        if not ctype.lower().startswith("multipart/form-data") or not m:
            raise RequestError(400, "expected multipart/form-data with a boundary\n")
        parts = parse_multipart(body, m.group(1).encode("latin-1"))
        if not parts:
            raise RequestError(400, "no file parts\n")
        stored = []
        for disp, data in parts:
            # The client names each part file_<i> and gives the pattern id as its filename.
            pattern = disp.get("filename") or disp.get("name", "")
            if not UPLOAD_NAME_RE.match(pattern):
                raise RequestError(400, "unusable pattern id %r\n" % pattern)
            stored.append((pattern, data))
        for pattern, data in stored:
            write_atomic(os.path.join(self.uploads_dir, pattern), data)
            if pattern not in self.allocated:
                log("warning: overlay data for %s, which this registry never allocated" % pattern)
        req.note = ", ".join("%s (%d bytes)" % (p, len(d)) for p, d in stored)
        return 200, ("stored %s\n" % " ".join(p for p, _ in stored)).encode("utf-8"), {"Content-Type": "text/plain; charset=utf-8"}

    def fetchlicense(self, req, q, body):
        req.note = "refused licence for app %s pattern %s" % (q.get("app", ""), q.get("pattern", ""))
        raise RequestError(403, "this registry hands out no licence files\n")

    ACTIONS = {"listapps": listapps, "fetchapp": fetchapp, "allocate": allocate,
               "registerprintprocessor": registerprintprocessor,
               "uploadmultioverlaydata": uploadmultioverlaydata,
               "fetchlicense": fetchlicense, "fetchneolicense": fetchlicense}


def int_param(q, name, default):
    if name not in q or q[name] == "":
        return default
    try:
        return int(q[name])
    except ValueError:
        raise RequestError(400, "%s is not a number: %r\n" % (name, q[name]))


def version_param(q):
    """appVersion, or None when absent or not above 0 (the client sends it only when above 0)."""
    v = int_param(q, "appVersion", None)
    return v if v is not None and v > 0 else None


def parse_multipart(body, boundary):
    """Parts of a multipart/form-data body as (Content-Disposition parameters, data). Takes the
    client's form too: a CRLF before the first delimiter. A body with no closing "--boundary--"
    is cut short: 400."""
    delimiter = b"\r\n--" + boundary
    if not body.startswith(b"\r\n"):
        body = b"\r\n" + body
    parts = []
    for segment in body.split(delimiter)[1:]:
        if segment.startswith(b"--"):
            return parts                            # the closing delimiter
        eol = segment.find(b"\r\n")
        if eol < 0:
            continue                                # the end of the body after the last delimiter
        segment = segment[eol + 2:]
        head, sep, data = segment.partition(b"\r\n\r\n")
        if not sep:
            continue
        disp = {}
        for line in head.decode("utf-8", "replace").split("\r\n"):
            name, _, value = line.partition(":")
            if name.strip().lower() == "content-disposition":
                for param in re.finditer(r';\s*([A-Za-z*]+)="?([^";]*)"?', value):
                    disp[param.group(1).lower()] = param.group(2)
        parts.append((disp, data))
    raise RequestError(400, "the multipart body has no closing delimiter\n")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "LantariaRegistryStub/1.0"
    timeout = 120
    user = "-"
    note = ""

    # --- plumbing ---------------------------------------------------------------------------
    def log_message(self, fmt, *args):
        tls = self.connection.version() if hasattr(self.connection, "version") else "-"
        log("%s %s %s %s" % (self.client_address[0], tls, self.user, fmt % args))

    def log_request(self, code="-", size="-"):
        if isinstance(code, int) or hasattr(code, "value"):
            code = int(code)
        line = "%s %s %s" % (getattr(self, "command", "-"), getattr(self, "path", "-"), code)
        if self.note:
            line += " - " + self.note
        self.log_message("%s", line)

    def send_answer(self, status, data=b"", headers=None, close=False):
        self.send_response(status)
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        if status != 304:
            if "Content-Type" not in (headers or {}):
                self.send_header("Content-Type", "text/plain; charset=utf-8")
            self.send_header("Content-Length", str(len(data)))
        if close:
            self.send_header("Connection", "close")
            self.close_connection = True
        self.end_headers()
        if data and self.command != "HEAD" and status != 304:
            self.wfile.write(data)

    def read_body(self):
        if "chunked" in self.headers.get("Transfer-Encoding", "").lower():
            chunks, total = [], 0
            while True:
                size_line = self.rfile.readline(1024)
                size = int(size_line.split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    while self.rfile.readline(1024) not in (b"\r\n", b"\n", b""):
                        pass                        # trailers
                    return b"".join(chunks)
                total += size
                if total > MAX_BODY:
                    raise RequestError(413, "request body too large\n", close=True)
                chunks.append(self.rfile.read(size))
                self.rfile.readline(1024)
        length = int(self.headers.get("Content-Length") or 0)
        if length > MAX_BODY:
            raise RequestError(413, "request body too large\n", close=True)
        return self.rfile.read(length) if length > 0 else b""

    def authenticate(self):
        """The user name when the request carries the right Basic credentials, else None."""
        header = self.headers.get("Authorization", "")
        scheme, _, token = header.partition(" ")
        if scheme.lower() != "basic":
            return None
        try:
            raw = base64.b64decode(token.strip(), validate=True)
        except ValueError:
            return None
        try:
            text = raw.decode("utf-8")
        except UnicodeDecodeError:
            text = raw.decode("latin-1")
        user, sep, password = text.partition(":")
        reg = self.server.registry
        ok_user = hmac.compare_digest(user.encode("utf-8"), reg.user.encode("utf-8"))
        ok_pass = hmac.compare_digest(password.encode("utf-8"), reg.password.encode("utf-8"))
        return user if sep and ok_user and ok_pass else None

    def challenge(self, close=False):
        self.send_answer(401, b"authorization required\n",
                         {"WWW-Authenticate": 'Basic realm="%s"' % REALM}, close=close)

    def route(self):
        path = urllib.parse.urlsplit(self.path).path
        if path in (REGISTRY_PATH, REGISTRY_PATH.rstrip("/")):
            return "root"
        if path == RPC_PATH:
            return "rpc"
        return None

    def parse_request(self):
        # One handler serves every request of a kept-alive connection: start each one afresh.
        self.note = ""
        self.user = "-"
        return super().parse_request()

    # --- requests -------------------------------------------------------------------------
    def do_GET(self):
        self.handle_any()

    def do_POST(self):
        self.handle_any()

    def do_HEAD(self):
        self.handle_any()

    def handle_any(self):
        try:
            body = self.read_body()
            where = self.route()
            if where is None:
                raise RequestError(404, "not found\n")
            user = self.authenticate()
            if user is None:
                self.challenge()
                return
            self.user = user
            if where == "root":
                self.send_answer(200, b"registry (stand-in)\n")
                return
            q = {k: v[0] for k, v in urllib.parse.parse_qs(urllib.parse.urlsplit(self.path).query,
                                                         keep_blank_values=True).items()}
            action = q.get("action", "")
            fn = Registry.ACTIONS.get(action.lower())
            if fn is None:
                raise RequestError(400, "unknown action %r\n" % action)
            status, data, headers = fn(self.server.registry, self, q, body)
            self.send_answer(status, data, headers)
        except RequestError as e:
            if not self.note:
                self.note = e.text.strip()
            self.send_answer(e.status, e.text.encode("utf-8"), e.headers, close=e.close)
        except (ConnectionError, ssl.SSLError, TimeoutError):
            self.close_connection = True
        except Exception as e:                      # a bug here: answer 500 and keep serving
            self.note = "internal error: %r" % e
            self.send_answer(500, b"internal error\n", close=True)


class Server(ThreadingHTTPServer):
    daemon_threads = True
    allow_reuse_address = True

    def __init__(self, addr, registry, context):
        super().__init__(addr, Handler)
        self.registry = registry
        self.context = context

    def finish_request(self, request, client_address):
        # The TLS handshake runs here, in the request's own thread.
        try:
            conn = self.context.wrap_socket(request, server_side=True)
        except (ssl.SSLError, OSError) as e:
            log("%s TLS handshake failed: %s" % (client_address[0], e))
            return
        try:
            self.RequestHandlerClass(conn, client_address, self)
        finally:
            try:
                conn.close()
            except OSError:
                pass


def stop_on_signal(signum, frame):
    raise KeyboardInterrupt()


def main():
    env = os.environ.get
    p = argparse.ArgumentParser(description="Stand-in for the pattern registry (HTTPS, TLS 1.2 or later).")
    p.add_argument("--port", type=int, default=int(env("REGISTRY_PORT", "8443")), help="port on 127.0.0.1 (REGISTRY_PORT, 8443)")
    p.add_argument("--user", default=env("REGISTRY_USER"), help="Basic auth user name (REGISTRY_USER)")
    p.add_argument("--password", default=env("REGISTRY_PASSWORD"), help="Basic auth password (REGISTRY_PASSWORD)")
    p.add_argument("--apps", default=env("REGISTRY_APPS", os.path.join(HERE, "apps")), help="applications folder (REGISTRY_APPS)")
    p.add_argument("--state", default=env("REGISTRY_STATE", os.path.join(HERE, "state")), help="state folder (REGISTRY_STATE)")
    p.add_argument("--uploads", default=env("REGISTRY_UPLOADS"), help="uploads folder (REGISTRY_UPLOADS, <state>/uploads)")
    p.add_argument("--cert", default=env("REGISTRY_CERT"), help="PEM certificate (REGISTRY_CERT, <state>/tls/registry.crt)")
    p.add_argument("--key", default=env("REGISTRY_KEY"), help="PEM private key (REGISTRY_KEY, <state>/tls/registry.key)")
    a = p.parse_args()
    if not a.user or a.password is None or a.password == "":
        p.error("a user name and a password are needed (--user/--password or REGISTRY_USER/REGISTRY_PASSWORD)")
    uploads = a.uploads or os.path.join(a.state, "uploads")
    cert = a.cert or os.path.join(a.state, "tls", "registry.crt")
    key = a.key or os.path.join(a.state, "tls", "registry.key")

    registry = Registry(a.apps, a.state, uploads, a.user, a.password)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.minimum_version = ssl.TLSVersion.TLSv1_2
    context.load_cert_chain(cert, key)
    server = Server(("127.0.0.1", a.port), registry, context)
    signal.signal(signal.SIGTERM, stop_on_signal)
    log("serving https://127.0.0.1:%d%s (apps %s: %s; state %s; uploads %s)"
        % (a.port, RPC_PATH, registry.apps_dir, " ".join(registry.app_ids()) or "none",
           registry.state_dir, registry.uploads_dir))
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()
        log("stopped")


if __name__ == "__main__":
    main()
