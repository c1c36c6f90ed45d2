#!/usr/bin/env python3
"""Stand-in for the three servers the calendar talks to, on this machine (HTTPS, 127.0.0.1:443).

The host name of each request picks the part that answers it:
- login.microsoftonline.com: a plain stand-in for the Microsoft sign-in (OAuth 2.0 authorization
  code with PKCE, and refresh tokens). It has no password page: it signs in one local user.
- graph.microsoft.com: a small working replacement for Graph's /v1.0/me/calendarView, reading
  events in Graph's own shape from a JSON file (--events), again on every request.
- updates.example: the update server, serving the files of a folder (--updates) as they are;
  a file NAME.redirect answers a request for NAME with a redirect to the address it holds.
setup.sh makes the certificate and points the three names at 127.0.0.1.
"""
import argparse
import base64
import datetime
import hashlib
import json
import mimetypes
import os
import secrets
import ssl
import threading
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from zoneinfo import ZoneInfo

HERE = os.path.dirname(os.path.abspath(__file__))
LOGIN, GRAPH, UPDATES = "login.microsoftonline.com", "graph.microsoft.com", "updates.example"


class State:
    def __init__(self, options):
        self.options = options
        self.lock = threading.Lock()
        self.codes = {}  # code -> what the authorize request bound it to
        self.access = {}  # access token -> expiry (UTC)
        self.refresh = {}  # refresh token -> client id

    def issue(self, client_id):
        access, refresh = secrets.token_urlsafe(32), secrets.token_urlsafe(32)
        lifetime = self.options.lifetime
        self.access[access] = utcnow() + datetime.timedelta(seconds=lifetime)
        self.refresh[refresh] = client_id
        return {"token_type": "Bearer", "access_token": access, "refresh_token": refresh, "expires_in": lifetime}

    def live(self, token):
        with self.lock:
            expiry = self.access.get(token)
            return expiry is not None and expiry > utcnow()


def utcnow():
    return datetime.datetime.now(datetime.timezone.utc)


def b64url(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode("ascii")


def parse_time(text):
    """Reads Graph's and .NET's ISO times, with up to seven digits of fraction and Z or an offset."""
    text = text.strip().replace("Z", "+00:00")
    main, zone = text, ""
    for sign in "+-":
        at = text.rfind(sign)
        if at > 10:
            main, zone = text[:at], text[at:]
            break
    if "." in main:
        main, fraction = main.split(".", 1)
        main += "." + (fraction + "000000")[:6]
    return datetime.datetime.fromisoformat(main + zone)


def zone_of(name):
    try:
        return ZoneInfo(name) if name and name.upper() != "UTC" else datetime.timezone.utc
    except (ValueError, KeyError, OSError):
        return None


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    state = None

    def log_message(self, format, *args):
        if not self.state.options.quiet:
            super().log_message(format, *args)

    def send(self, status, body=b"", content_type="application/json", headers=()):
        if isinstance(body, (dict, list)):
            body = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Cache-Control", "no-store")
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(body)

    def host(self):
        return (self.headers.get("Host") or "").split(":")[0].lower()

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        query = dict(urllib.parse.parse_qsl(url.query, keep_blank_values=True))
        parts = url.path.strip("/").split("/")
        if self.host() == LOGIN and len(parts) == 4 and parts[1:] == ["oauth2", "v2.0", "authorize"]:
            return self.authorize(query)
        if self.host() == GRAPH and url.path == "/v1.0/me/calendarView":
            return self.calendar_view(query)
        if self.host() == UPDATES:
            return self.update_file(urllib.parse.unquote(url.path))
        self.send(404, {"error": "not_found"})

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        form = dict(urllib.parse.parse_qsl(self.rfile.read(length).decode("utf-8"), keep_blank_values=True))
        parts = urllib.parse.urlsplit(self.path).path.strip("/").split("/")
        if self.host() == LOGIN and len(parts) == 4 and parts[1:] == ["oauth2", "v2.0", "token"]:
            return self.token(form)
        self.send(404, {"error": "not_found"})

    # Sign-in stand-in

    def authorize(self, query):
        redirect = query.get("redirect_uri", "")
        target = urllib.parse.urlsplit(redirect)
        if target.scheme != "https" or not target.netloc:
            return self.send(400, b"redirect_uri is missing or not https", "text/plain")
        error = None
        if not query.get("client_id"):
            error = "invalid_request"
        elif query.get("response_type") != "code":
            error = "unsupported_response_type"
        elif not query.get("code_challenge") or query.get("code_challenge_method") != "S256":
            error = "invalid_request"
        reply = {"state": query.get("state", "")}
        if error:
            reply["error"] = error
        else:
            code = secrets.token_urlsafe(32)
            with self.state.lock:
                self.state.codes[code] = {"client_id": query["client_id"], "redirect_uri": redirect,
                                          "challenge": query["code_challenge"]}
            reply["code"] = code
        separator = "&" if target.query else "?"
        self.send(302, b"", "text/plain", [("Location", redirect + separator + urllib.parse.urlencode(reply))])

    def token(self, form):
        grant = form.get("grant_type")
        with self.state.lock:
            if grant == "authorization_code":
                if not form.get("code") or not form.get("code_verifier") or not form.get("client_id"):
                    return self.send(400, {"error": "invalid_request"})
                bound = self.state.codes.pop(form["code"], None)
                challenge = b64url(hashlib.sha256(form["code_verifier"].encode("ascii")).digest())
                if (bound is None or bound["client_id"] != form["client_id"]
                        or bound["redirect_uri"] != form.get("redirect_uri") or bound["challenge"] != challenge):
                    return self.send(400, {"error": "invalid_grant"})
                return self.send(200, self.state.issue(form["client_id"]))
            if grant == "refresh_token":
                if not form.get("refresh_token"):
                    return self.send(400, {"error": "invalid_request"})
                client = self.state.refresh.pop(form["refresh_token"], None)
                if client is None or client != form.get("client_id"):
                    return self.send(400, {"error": "invalid_grant"})
                return self.send(200, self.state.issue(client))
        self.send(400, {"error": "unsupported_grant_type"})

    # Graph calendar

    def calendar_view(self, query):
        authorization = self.headers.get("Authorization") or ""
        if not authorization.startswith("Bearer ") or not self.state.live(authorization[7:]):
            return self.send(401, {"error": {"code": "InvalidAuthenticationToken", "message": "Access token is empty or invalid."}})
        try:
            start, end = parse_time(query["startDateTime"]), parse_time(query["endDateTime"])
            skip = int(query.get("$skip", "0"))
            size = min(int(query.get("$top", "10")), self.state.options.page_size)
        except (KeyError, ValueError):
            return self.send(400, {"error": {"code": "ErrorInvalidParameter", "message": "startDateTime and endDateTime are required."}})
        prefer = self.headers.get("Prefer") or ""
        wanted = prefer.split('outlook.timezone="', 1)[1].split('"', 1)[0] if 'outlook.timezone="' in prefer else ""
        zone = zone_of(wanted) if wanted else None
        zone_name = wanted if zone is not None else "UTC"
        zone = zone or datetime.timezone.utc
        with open(self.state.options.events, encoding="utf-8") as source:
            events = json.load(source)
        events = events.get("value", []) if isinstance(events, dict) else events
        found = []
        for event in events:
            first, last = self.event_time(event, "start", zone), self.event_time(event, "end", zone)
            if first < end and last > start:
                found.append((first, last, event))
        found.sort(key=lambda item: item[0])
        fields = [name for name in query.get("$select", "").split(",") if name] or None
        page = []
        for first, last, event in found[skip:skip + size]:
            item = {key: value for key, value in event.items() if fields is None or key in fields or key == "id"}
            if fields is None or "start" in fields:
                item["start"] = {"dateTime": first.astimezone(zone).strftime("%Y-%m-%dT%H:%M:%S.0000000"), "timeZone": zone_name}
            if fields is None or "end" in fields:
                item["end"] = {"dateTime": last.astimezone(zone).strftime("%Y-%m-%dT%H:%M:%S.0000000"), "timeZone": zone_name}
            page.append(item)
        reply = {"value": page}
        if skip + size < len(found):
            query["$skip"] = str(skip + size)
            reply["@odata.nextLink"] = "https://" + GRAPH + "/v1.0/me/calendarView?" + urllib.parse.urlencode(query)
        self.send(200, reply, "application/json; charset=utf-8", [("Preference-Applied", 'outlook.timezone="%s"' % zone_name)])

    @staticmethod
    def event_time(event, key, zone):
        """An all-day event keeps its dates whatever the zone; other times are read in their own zone."""
        value = event[key]
        moment = parse_time(value["dateTime"])
        if event.get("isAllDay"):
            return moment.replace(tzinfo=zone)
        if moment.tzinfo is None:
            moment = moment.replace(tzinfo=zone_of(value.get("timeZone")) or datetime.timezone.utc)
        return moment

    # Update server

    def update_file(self, path):
        root = os.path.realpath(self.state.options.updates)
        file = os.path.realpath(os.path.join(root, path.lstrip("/")))
        if not file.startswith(root + os.sep):
            return self.send(404, b"Not Found", "text/plain")
        if os.path.isfile(file + ".redirect"):
            with open(file + ".redirect", encoding="utf-8") as source:
                return self.send(302, b"", "text/plain", [("Location", source.read().strip())])
        if not os.path.isfile(file):
            return self.send(404, b"Not Found", "text/plain")
        with open(file, "rb") as source:
            body = source.read()
        self.send(200, body, mimetypes.guess_type(file)[0] or "application/octet-stream")


def main():
    parser = argparse.ArgumentParser(description=__doc__.split("\n")[0])
    parser.add_argument("--events", default=os.path.join(HERE, "events.json"), help="Graph events file, read on every request")
    parser.add_argument("--updates", default=os.path.join(HERE, "updates"), help="folder served as updates.example")
    parser.add_argument("--lifetime", type=int, default=3600, help="access token lifetime in seconds")
    parser.add_argument("--page-size", type=int, default=10, help="most events on one calendarView page")
    parser.add_argument("--port", type=int, default=443)
    parser.add_argument("--cert", default=os.path.join(HERE, "certs", "server.pem"), help="certificate and key (PEM)")
    parser.add_argument("--quiet", action="store_true", help="no request log")
    options = parser.parse_args()
    Handler.state = State(options)
    server = ThreadingHTTPServer(("127.0.0.1", options.port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(options.cert)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("stand-in servers on https://127.0.0.1:%d" % options.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
