#!/usr/bin/env python3
# Stand-in for the account sign-in service at selvefen.example that RenderAccountClient.cs talks
# to, served on 127.0.0.1 as plain http/ws (RenderAccountClient allows http and ws only on
# loopback). Point the program at it with SELVEFEN_ACCOUNT_SERVER=127.0.0.1:<port>, the variable
# RenderAccountClient reads; this server reads the same variable for its port.
# - HTTP (POST, JSON, Origin must be this server): /api/auth/email-otp/send-verification-otp,
#   /api/auth/email-otp/request-password-reset, /api/auth/email-otp/reset-password and
#   /api/auth/sign-in/email-otp, which sets the __Secure-selvefen-web-auth.session_token cookie.
#   The 8-digit codes it "emails" are printed and appended to the codes file.
#   Too many requests get 429 with Retry-After; codes expire and allow 3 wrong tries.
# - WebSocket /selvefen/account/login: one request, one reply. mode 3 trades the web cookie for
#   a device session bound to the device key; "state" and "make_primary" read and change the
#   account's device roles. Expired or unknown sessions answer "session_expired".
# - WebSocket /selvefen/account/relay (account token) and /selvefen/relay (relay key): forwards
#   the interconnect backends' messages between the machines of one account group or room.
# Everything is kept in memory. Standard library only.
import argparse
import base64
import collections
import hashlib
import hmac
import json
import os
import re
import secrets
import struct
import sys
import tempfile
import threading
import time
import traceback
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

# The WebSocket framing is the interconnect backend's, in ../post (no __pycache__ left there).
sys.dont_write_bytecode = True
sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "post"))
import selvefen_interconnect

COOKIE = "__Secure-selvefen-web-auth.session_token"
EMAIL = re.compile(r"\A[^@\s<>()\[\],;:\"]+@[^@\s<>()\[\],;:\"]+\.[^@\s<>()\[\],;:\"]+\Z")
DEVICE_KEY = re.compile(r"\A[A-Za-z0-9_-]{43}\Z")
GROUP = re.compile(r"\Aaccount_[0-9a-f]{24}\Z")
NODE = re.compile(r"\A[0-9a-f]{32}\Z")
LOGIN_LIMIT = 65536
RELAY_LIMIT = 8 * 1024 * 1024
ATTEMPTS = 3


def now():
    return time.time()


class WebSocket(selvefen_interconnect.WebSocket):
    """The server end of RFC 6455 text messages; client frames arrive masked."""

    def close(self, code=1000):
        # The handler closes the socket itself once linger is done.
        self.end(struct.pack("!H", code))

    def linger(self):
        # Waits briefly for the client's own close before the socket goes away.
        try:
            self.sock.settimeout(2)
            while self.receive(LOGIN_LIMIT) is not None:
                pass
        except (OSError, EOFError, ValueError):
            pass


class Limited(Exception):
    def __init__(self, wait):
        Exception.__init__(self)
        self.wait = max(1, int(wait + 0.999))


class Store(object):
    """Accounts, codes, web sessions, devices and relay members, all in memory."""

    def __init__(self, options):
        self.options = options
        self.lock = threading.RLock()
        self.secret = os.urandom(32)
        self.accounts = {}
        self.codes = {}
        self.last_sent = {}
        self.windows = collections.defaultdict(collections.deque)
        self.web_sessions = {}
        self.tokens = {}
        self.rooms = collections.defaultdict(dict)

    # ----- rate limits and codes -----

    def throttle(self, key, count, seconds):
        # Sliding window: at most `count` requests per `seconds` for one client and route.
        moment = now()
        with self.lock:
            window = self.windows[key]
            while window and window[0] <= moment - seconds:
                window.popleft()
            if len(window) >= count:
                raise Limited(window[0] + seconds - moment)
            window.append(moment)

    def issue_code(self, email, purpose):
        moment = now()
        with self.lock:
            last = self.last_sent.get((email, purpose))
            if last is not None and moment - last < self.options.resend_after:
                raise Limited(last + self.options.resend_after - moment)
            self.last_sent[(email, purpose)] = moment
            code = "%08d" % secrets.randbelow(10 ** 8)
            self.codes[(email, purpose)] = {"code": code, "expires": moment + self.options.otp_ttl, "attempts": 0}
        stamp = time.strftime("%Y-%m-%dT%H:%M:%S%z")
        print("[%s] code for %s (%s): %s" % (stamp, email, purpose, code), flush=True)
        with open(self.options.codes, "a", encoding="utf-8") as handle:
            handle.write("%s\t%s\t%s\t%s\n" % (stamp, email, purpose, code))

    def check_code(self, email, purpose, otp):
        with self.lock:
            entry = self.codes.get((email, purpose))
            if entry is None:
                return 400, "INVALID_OTP"
            if entry["expires"] <= now():
                del self.codes[(email, purpose)]
                return 400, "OTP_EXPIRED"
            if not hmac.compare_digest(entry["code"], otp):
                entry["attempts"] += 1
                if entry["attempts"] >= ATTEMPTS:
                    del self.codes[(email, purpose)]
                    return 403, "TOO_MANY_ATTEMPTS"
                return 400, "INVALID_OTP"
            del self.codes[(email, purpose)]
            return None

    # ----- accounts and web sessions -----

    def account(self, email, create=False):
        with self.lock:
            account = self.accounts.get(email)
            if account is None and create:
                account = {"id": secrets.token_hex(16), "email": email, "group": "account_" + secrets.token_hex(12),
                           "password": None, "revision": 0, "devices": []}
                self.accounts[email] = account
                print("account created: %s (%s)" % (email, account["group"]), flush=True)
            return account

    def set_password(self, account, password):
        salt = os.urandom(16)
        with self.lock:
            account["password"] = (salt, hashlib.pbkdf2_hmac("sha256", password.encode("utf-8"), salt, 100000))
            # A new password ends the account's web sessions, as the website does.
            for token in [token for token, session in self.web_sessions.items() if session["email"] == account["email"]]:
                del self.web_sessions[token]

    def open_web_session(self, email):
        token = secrets.token_urlsafe(24)
        with self.lock:
            self.web_sessions[token] = {"email": email, "expires": now() + self.options.web_session_ttl}
        signature = base64.urlsafe_b64encode(hmac.new(self.secret, token.encode("ascii"), hashlib.sha256).digest())
        return token + "." + signature.decode("ascii").rstrip("=")

    def web_session(self, cookie):
        """The account of a cookie pair `name=token.signature`, or None when unknown or expired."""
        if not isinstance(cookie, str) or not cookie.startswith(COOKIE + "="):
            return None
        token, _, signature = cookie[len(COOKIE) + 1:].rpartition(".")
        expected = base64.urlsafe_b64encode(hmac.new(self.secret, token.encode("utf-8"), hashlib.sha256).digest())
        if not token or not hmac.compare_digest(expected.decode("ascii").rstrip("="), signature):
            return None
        with self.lock:
            session = self.web_sessions.get(token)
            if session is None:
                return None
            if session["expires"] <= now():
                del self.web_sessions[token]
                return None
            return self.accounts.get(session["email"])

    # ----- devices and roles (the login WebSocket) -----

    def describe(self, account, device):
        return {"status": "accepted", "email": account["email"], "device": device["name"], "device_id": device["id"],
                "role": device["role"], "revision": account["revision"], "group": account["group"],
                "token": account["group"] + "." + device["token"], "expires": int(device["expires"]),
                "devices": [{"id": item["id"], "name": item["name"], "role": item["role"]} for item in account["devices"]]}

    def device_session(self, secret):
        """(account, device) for a device token, with or without its `group.` prefix."""
        if not isinstance(secret, str):
            return None, None
        prefix, dot, rest = secret.partition(".")
        if dot and GROUP.match(prefix):
            secret = rest
        with self.lock:
            owner = self.tokens.get(secret)
            if owner is None:
                return None, None
            account = self.accounts.get(owner[0])
            device = next((item for item in account["devices"] if item["id"] == owner[1]), None) if account else None
            if device is None or device["token"] != secret:
                return None, None
            if device["expires"] <= now():
                del self.tokens[secret]
                return None, None
            return account, device

    def grant(self, request):
        if not isinstance(request, dict):
            return {"status": "invalid_request"}
        mode = request.get("mode")
        key = request.get("deviceKey")
        if not isinstance(key, str) or not DEVICE_KEY.match(key):
            return {"status": "invalid_device"}
        digest = hashlib.sha256(key.encode("ascii")).hexdigest()
        with self.lock:
            if mode == 3 and not isinstance(mode, bool):
                account = self.web_session(request.get("cookie"))
                if account is None:
                    return {"status": "session_expired"}
                machine = request.get("machine")
                name = machine.strip()[:64] if isinstance(machine, str) and machine.strip() else "未命名电脑"
                device = next((item for item in account["devices"] if item["key"] == digest), None)
                if device is None:
                    # The account's first device schedules; later ones compute.
                    role = "render" if any(item["role"] == "compose" for item in account["devices"]) else "compose"
                    device = {"id": secrets.token_hex(16), "key": digest, "role": role, "token": None, "expires": 0}
                    account["devices"].append(device)
                device["name"] = name
                # Signing in again on a device replaces its earlier session.
                self.tokens.pop(device["token"], None)
                device["token"] = base64.urlsafe_b64encode(os.urandom(66)).decode("ascii")
                device["expires"] = now() + self.options.session_ttl
                self.tokens[device["token"]] = (account["email"], device["id"])
                print("device signed in: %s · %s (%s)" % (account["email"], name, device["role"]), flush=True)
                return self.describe(account, device)
            if mode not in ("state", "make_primary"):
                return {"status": "invalid_request"}
            account, device = self.device_session(request.get("secret"))
            if account is None:
                return {"status": "session_expired"}
            if not hmac.compare_digest(device["key"], digest):
                return {"status": "denied"}
            if mode == "make_primary":
                target = next((item for item in account["devices"] if item["id"] == request.get("device")), None)
                if target is None:
                    return {"status": "unknown_device"}
                if target["role"] != "compose":
                    for item in account["devices"]:
                        item["role"] = "compose" if item is target else "render"
                    account["revision"] += 1
                    print("primary of %s is now %s (revision %d)" % (account["email"], target["name"], account["revision"]), flush=True)
                    self.revoke_stale(account)
            return self.describe(account, device)

    # ----- relay -----

    def join(self, path, hello, ws):
        """Checks a relay hello; returns (room, member) or raises ValueError with the reason."""
        if not isinstance(hello, dict) or hello.get("type") != "hello":
            raise ValueError("中转请求格式有误。")
        computer = str(hello.get("computer") or "")[:64]
        with self.lock:
            if path == "/selvefen/account/relay":
                account, device = self.device_session(hello.get("token"))
                if account is None:
                    raise ValueError("账号登录已过期，请重新登录。")
                if hello.get("group") != account["group"]:
                    raise ValueError("账号同步组不符，请重新登录。")
                if hello.get("role") != device["role"] or hello.get("revision") != account["revision"]:
                    raise ValueError("设备角色已变更，请重新同步。")
                room, member = account["group"], {"node": device["id"], "role": device["role"], "computer": computer,
                                                   "ws": ws, "email": account["email"]}
            else:
                if not self.options.relay_key:
                    raise ValueError("中转服务器未设置密钥。")
                if not hmac.compare_digest(str(hello.get("relay_key") or "").encode("utf-8"), self.options.relay_key.encode("utf-8")):
                    raise ValueError("中转服务密钥不正确。")
                room, node = hello.get("room"), hello.get("node")
                if not isinstance(room, str) or not 0 < len(room) <= 64 or not isinstance(node, str) or not NODE.match(node) \
                        or hello.get("role") not in ("compose", "render"):
                    raise ValueError("中转请求格式有误。")
                room, member = "relay:" + room, {"node": node, "role": hello["role"], "computer": computer, "ws": ws, "email": None}
            previous = self.rooms[room].get(member["node"])
            self.rooms[room][member["node"]] = member
        if previous is not None:
            previous["ws"].close(4000)
        return room, member

    def leave(self, room, member):
        with self.lock:
            members = self.rooms.get(room, {})
            if members.get(member["node"]) is member:
                del members[member["node"]]
                if not members:
                    del self.rooms[room]
                return True
            return False

    def members(self, room, exclude=None):
        with self.lock:
            return [item for item in self.rooms.get(room, {}).values() if item is not exclude]

    def revoke_stale(self, account):
        # Machines whose role changed are cut off the relay; they rejoin with their new role.
        for member in list(self.rooms.get(account["group"], {}).values()):
            device = next((item for item in account["devices"] if item["id"] == member["node"]), None)
            if device is None or device["role"] != member["role"]:
                member["ws"].close(4001)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "SelvefenAccountStandIn/1.0"
    timeout = 30
    routes = {
        "/api/auth/email-otp/send-verification-otp": "send_code",
        "/api/auth/email-otp/request-password-reset": "request_reset",
        "/api/auth/email-otp/reset-password": "reset_password",
        "/api/auth/sign-in/email-otp": "sign_in",
    }

    @property
    def store(self):
        return self.server.store

    def log_message(self, form, *arguments):
        sys.stderr.write("%s %s\n" % (self.log_date_time_string(), form % arguments))

    def answer(self, status, body, headers=()):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(data)

    def fail(self, status, code, message):
        self.answer(status, {"code": code, "message": message})

    def do_POST(self):
        route = self.routes.get(self.path.split("?", 1)[0])
        try:
            length = int(self.headers.get("Content-Length") or "-1")
        except ValueError:
            length = -1
        if length < 0 or length > 65536:
            self.close_connection = True
            return self.fail(411 if length < 0 else 413, "INVALID_BODY", "Request body required")
        raw = self.rfile.read(length)
        if route is None:
            return self.fail(404, "NOT_FOUND", "Not found")
        # The website accepts calls only from its own origin.
        if self.headers.get("Origin") != "http://" + (self.headers.get("Host") or ""):
            return self.fail(403, "INVALID_ORIGIN", "Invalid origin")
        try:
            body = json.loads(raw.decode("utf-8"))
        except ValueError:
            body = None
        if not isinstance(body, dict):
            return self.fail(400, "INVALID_BODY", "JSON object expected")
        email = body.get("email")
        if not isinstance(email, str) or len(email) > 254 or not EMAIL.match(email):
            return self.fail(400, "INVALID_EMAIL", "Invalid email")
        try:
            getattr(self, route)(email.lower(), body)
        except Limited as limited:
            self.answer(429, {"code": "TOO_MANY_REQUESTS", "message": "Too many requests. Please try again later.",
                              "retryAfter": limited.wait},
                        [("Retry-After", str(limited.wait)), ("X-Retry-After", str(limited.wait))])

    def send_code(self, email, body):
        purpose = body.get("type")
        if purpose not in ("sign-in", "email-verification", "forget-password"):
            return self.fail(400, "INVALID_OTP_TYPE", "Invalid OTP type")
        self.store.throttle((self.client_address[0], "code"), 10, 600)
        if purpose == "forget-password" and self.store.account(email) is None:
            self.store.throttle((email, "forget-password"), 1, self.server.options.resend_after)
        else:
            self.store.issue_code(email, purpose)
        self.answer(200, {"success": True})

    def request_reset(self, email, body):
        self.store.throttle((self.client_address[0], "code"), 10, 600)
        # The answer is the same whether or not the address has an account.
        if self.store.account(email) is None:
            self.store.throttle((email, "forget-password"), 1, self.server.options.resend_after)
        else:
            self.store.issue_code(email, "forget-password")
        self.answer(200, {"success": True})

    def reset_password(self, email, body):
        self.store.throttle((self.client_address[0], "verify"), 20, 60)
        otp, password = body.get("otp"), body.get("password")
        if not isinstance(otp, str) or not isinstance(password, str):
            return self.fail(400, "INVALID_BODY", "otp and password required")
        if len(password) < 12:
            return self.fail(400, "PASSWORD_TOO_SHORT", "Password too short")
        if len(password) > 128:
            return self.fail(400, "PASSWORD_TOO_LONG", "Password too long")
        failure = self.store.check_code(email, "forget-password", otp)
        account = self.store.account(email)
        if failure is not None or account is None:
            status, code = failure or (400, "INVALID_OTP")
            return self.fail(status, code, "Invalid or expired code")
        self.store.set_password(account, password)
        print("password reset: %s" % email, flush=True)
        self.answer(200, {"success": True})

    def sign_in(self, email, body):
        self.store.throttle((self.client_address[0], "verify"), 20, 60)
        otp = body.get("otp")
        if not isinstance(otp, str):
            return self.fail(400, "INVALID_BODY", "otp required")
        failure = self.store.check_code(email, "sign-in", otp)
        if failure is not None:
            return self.fail(failure[0], failure[1], "Invalid or expired code")
        # Signing in with an emailed code registers a new address.
        account = self.store.account(email, True)
        value = self.store.open_web_session(email)
        self.answer(200, {"token": value.partition(".")[0], "user": {"id": account["id"], "email": email, "emailVerified": True}},
                    [("Set-Cookie", "%s=%s; Max-Age=%d; Path=/; HttpOnly; Secure; SameSite=Lax"
                      % (COOKIE, value, int(self.server.options.web_session_ttl)))])

    def do_GET(self):
        path = self.path.split("?", 1)[0]
        if path not in ("/selvefen/account/login", "/selvefen/account/relay", "/selvefen/relay"):
            return self.fail(404, "NOT_FOUND", "Not found")
        key = self.headers.get("Sec-WebSocket-Key")
        if "websocket" not in (self.headers.get("Upgrade") or "").lower() or not key:
            return self.fail(426, "UPGRADE_REQUIRED", "WebSocket required")
        self.send_response(101, "Switching Protocols")
        self.send_header("Upgrade", "websocket")
        self.send_header("Connection", "Upgrade")
        self.send_header("Sec-WebSocket-Accept", selvefen_interconnect.accept_key(key))
        self.end_headers()
        self.close_connection = True
        ws = WebSocket(self.connection, self.rfile, False)
        self.connection.settimeout(15)
        try:
            if path == "/selvefen/account/login":
                self.login(ws)
            else:
                self.relay(ws, path)
        except (OSError, EOFError, ValueError):
            pass
        finally:
            ws.close()

    def login(self, ws):
        text = ws.receive(LOGIN_LIMIT)
        if text is None:
            return
        try:
            reply = self.store.grant(json.loads(text))
        except ValueError:
            reply = {"status": "invalid_request"}
        except Exception:
            traceback.print_exc()
            reply = {"status": "auth_unavailable"}
        ws.send_text(json.dumps(reply, ensure_ascii=False))
        ws.close()
        ws.linger()

    def relay(self, ws, path):
        text = ws.receive(LOGIN_LIMIT)
        if text is None:
            return
        try:
            room, member = self.store.join(path, json.loads(text), ws)
        except ValueError as error:
            ws.send_text(json.dumps({"type": "refused", "message": str(error)}, ensure_ascii=False))
            return
        self.connection.settimeout(None)
        others = self.store.members(room, member)
        ws.send_text(json.dumps({"type": "ready", "node": member["node"], "role": member["role"],
                                 "members": [{"node": item["node"], "role": item["role"], "computer": item["computer"]} for item in others]}))
        notice = json.dumps({"type": "joined", "from": member["node"], "role": member["role"], "computer": member["computer"]})
        self.deliver(others, notice)
        try:
            while True:
                text = ws.receive(RELAY_LIMIT)
                if text is None:
                    break
                message = json.loads(text)
                if not isinstance(message, dict):
                    continue
                target = message.pop("to", None)
                # The relay names the sender; a member cannot speak for another one.
                message["from"], message["role"] = member["node"], member["role"]
                targets = [item for item in self.store.members(room, member) if target is None or item["node"] == target]
                self.deliver(targets, json.dumps(message))
        finally:
            if self.store.leave(room, member):
                self.deliver(self.store.members(room), json.dumps({"type": "left", "from": member["node"], "role": member["role"]}))

    @staticmethod
    def deliver(members, text):
        for item in members:
            try:
                item["ws"].send_text(text)
            except OSError:
                item["ws"].close(1011)


class Server(ThreadingHTTPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    configured = os.environ.get("SELVEFEN_ACCOUNT_SERVER") or ""
    default_port = int(configured.rpartition(":")[2]) if configured.rpartition(":")[2].isdigit() else 8790
    parser = argparse.ArgumentParser(description="Account sign-in service stand-in on 127.0.0.1.")
    parser.add_argument("--port", type=int, default=default_port,
                        help="port on 127.0.0.1 (default: the port of SELVEFEN_ACCOUNT_SERVER, else 8790)")
    parser.add_argument("--codes", default=os.environ.get("SELVEFEN_ACCOUNT_CODES")
                        or os.path.join(tempfile.gettempdir(), "selvefen-account-codes.txt"),
                        help="file the emailed codes are appended to (default: SELVEFEN_ACCOUNT_CODES)")
    parser.add_argument("--relay-key", default=os.environ.get("SELVEFEN_RELAY_KEY") or "",
                        help="key of the plain relay at /selvefen/relay (default: SELVEFEN_RELAY_KEY; none: refused)")
    parser.add_argument("--otp-ttl", type=float, default=300, help="seconds an emailed code stays valid")
    parser.add_argument("--resend-after", type=float, default=60, help="seconds before a code can be sent again")
    parser.add_argument("--web-session-ttl", type=float, default=7 * 86400, help="seconds a web session cookie lasts")
    parser.add_argument("--session-ttl", type=float, default=30 * 86400, help="seconds a device session lasts")
    options = parser.parse_args()
    options.codes = os.path.abspath(options.codes)
    server = Server(("127.0.0.1", options.port), Handler)
    server.options = options
    server.store = Store(options)
    print("account stand-in on http://127.0.0.1:%d (SELVEFEN_ACCOUNT_SERVER=127.0.0.1:%d); codes -> %s"
          % (server.server_address[1], server.server_address[1], options.codes), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
