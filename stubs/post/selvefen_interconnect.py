# Stand-in for Post/selvefen_interconnect.py, the interconnect backend that InterconnectResume.Run
# (InterconnectResume.cs) starts as `python.exe -B -X utf8 selvefen_interconnect.py --background <state dir>`
# with the Post folder as working directory and the session profile as one JSON line on stdin.
# A plain version of the backend that commands other machines, on this machine only (127.0.0.1):
# - the composer ("compose") listens on 127.0.0.1 at the port of its LAN endpoint, or joins a relay
#   on 127.0.0.1 (the "中转服务器" address, or the account relay of the account stand-in);
# - a render machine ("render") joins with the code the composer printed, or through the account
#   relay, reports its state, confirms the assigned frame range on its selected MRQ job
#   (confirm.json, as the desktop does) and sends the finished frames of its folder, or of the job's
#   output folders, to the composer;
# - status.json in the state folder is rewritten every second in the shape InterconnectView,
#   DispatchSnapshot and FleetPerformanceSnapshot read; commands/<guid>.json (pause, plan, dispatch)
#   are answered with commands/<guid>.reply; `stop-<resume_id>` ends it with exit code 0.
# The local machine's vitals come from `PriveTor.exe fleet-vitals` (FleetVitals.Serve).
# Standard library only.
import base64
import collections
import hashlib
import hmac
import json
import os
import queue
import re
import shutil
import socket
import struct
import subprocess
import sys
import threading
import time
import urllib.parse
import uuid

VITALS_VERB = "fleet-vitals"
VITALS_INTERVAL = 2.0
HEARTBEAT = 2.0
OFFLINE_AFTER = 10
CHUNK = 512 * 1024
MESSAGE_LIMIT = 4 * 1024 * 1024
CODE_PREFIX = "qx1:"
IMAGES = (".png", ".jpg", ".jpeg", ".exr", ".tif", ".tiff", ".bmp")
PREVIEWS = (".png", ".jpg", ".jpeg")
ENDED = ("completed", "completed_reopen_failed", "failed", "partial", "cancelled")
LOOPBACK = ("127.0.0.1", "localhost", "::1")
NODE = re.compile(r"\A[0-9a-f]{32}\Z")
FRAME = re.compile(r"\A(.*?)(\d+)(\.[A-Za-z0-9]+)\Z")
WS_GUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"


class ProfileError(Exception):
    pass


def emit(kind, **fields):
    # The supervisor keeps stdout lines holding `"type": "code"` or `"type": "error"`, so the
    # default separators of json.dumps are required here.
    fields = dict([("type", kind)] + list(fields.items()))
    sys.stdout.write(json.dumps(fields) + "\n")
    sys.stdout.flush()


def write_json(path, value):
    # Readers see the old file or the new one, never a partial file.
    temporary = "%s.%s.tmp" % (path, uuid.uuid4().hex)
    with open(temporary, "w", encoding="utf-8") as handle:
        json.dump(value, handle, ensure_ascii=False)
    for attempt in range(10):
        try:
            os.replace(temporary, path)
            return True
        except PermissionError:
            # On Windows a reader holding the file open blocks the replace for a moment.
            time.sleep(0.05)
    os.remove(temporary)
    return False


def read_json(path):
    try:
        with open(path, "rb") as handle:
            return json.loads(handle.read().decode("utf-8-sig"))
    except (OSError, ValueError):
        return None


def integer(value):
    return value if isinstance(value, int) and not isinstance(value, bool) else None


def clock():
    return time.strftime("%H:%M:%S")


def describe(error):
    if isinstance(error, OSError) and error.strerror:
        return error.strerror
    return str(error) or error.__class__.__name__


def unmask(data, key):
    if not data:
        return data
    stream = (key * (len(data) // 4 + 1))[:len(data)]
    return (int.from_bytes(data, "big") ^ int.from_bytes(stream, "big")).to_bytes(len(data), "big")


class WebSocket(object):
    """RFC 6455 text messages over a connected socket; a client masks what it sends."""

    def __init__(self, sock, reader, client):
        self.sock = sock
        self.reader = reader
        self.client = client
        self.send_lock = threading.Lock()
        self.closed = False

    def send_text(self, text):
        self.frame(0x1, text.encode("utf-8"))

    def frame(self, opcode, payload):
        header = bytearray([0x80 | opcode])
        mask = 0x80 if self.client else 0
        if len(payload) < 126:
            header.append(mask | len(payload))
        elif len(payload) < 65536:
            header.append(mask | 126)
            header += struct.pack("!H", len(payload))
        else:
            header.append(mask | 127)
            header += struct.pack("!Q", len(payload))
        if self.client:
            key = os.urandom(4)
            header += key
            payload = unmask(payload, key)
        with self.send_lock:
            self.sock.sendall(bytes(header) + payload)

    def read(self, count):
        data = self.reader.read(count)
        if data is None or len(data) < count:
            raise EOFError("connection closed")
        return data

    def receive(self, limit=MESSAGE_LIMIT):
        """Returns the next text message, or None once the other side closed."""
        parts, size, opcode = [], 0, None
        while True:
            head = self.read(2)
            final, code, masked, length = head[0] & 0x80, head[0] & 0x0F, head[1] & 0x80, head[1] & 0x7F
            if length == 126:
                length = struct.unpack("!H", self.read(2))[0]
            elif length == 127:
                length = struct.unpack("!Q", self.read(8))[0]
            key = self.read(4) if masked else None
            if code >= 0x8:
                data = self.read(length)
                if key:
                    data = unmask(data, key)
                if code == 0x8:
                    self.end(data[:2])
                    return None
                if code == 0x9:
                    self.frame(0xA, data)
                continue
            if size + length > limit:
                raise ValueError("message too long")
            data = self.read(length)
            if key:
                data = unmask(data, key)
            if code != 0:
                opcode = code
            parts.append(data)
            size += length
            if final:
                break
        if opcode != 0x1:
            raise ValueError("only text messages are used")
        return b"".join(parts).decode("utf-8")

    def end(self, payload=struct.pack("!H", 1000)):
        """Sends the close frame, once."""
        if not self.closed:
            self.closed = True
            try:
                self.frame(0x8, payload)
            except OSError:
                pass

    def close(self):
        self.end()
        try:
            self.sock.shutdown(socket.SHUT_RDWR)
        except OSError:
            pass
        self.sock.close()


def accept_key(key):
    return base64.b64encode(hashlib.sha1((key + WS_GUID).encode("ascii")).digest()).decode("ascii")


def read_headers(reader):
    headers = {}
    while True:
        line = reader.readline(8192)
        if line in (b"\r\n", b"\n", b""):
            return headers
        name, _, value = line.decode("latin-1").partition(":")
        headers[name.strip().lower()] = value.strip()


def ws_connect(host, port, path, timeout):
    sock = socket.create_connection((host, port), timeout)
    try:
        key = base64.b64encode(os.urandom(16)).decode("ascii")
        authority = ("[%s]" % host if ":" in host else host) + ":%d" % port
        sock.sendall(("GET %s HTTP/1.1\r\nHost: %s\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                      "Sec-WebSocket-Key: %s\r\nSec-WebSocket-Version: 13\r\n\r\n" % (path, authority, key)).encode("ascii"))
        reader = sock.makefile("rb")
        status = reader.readline(8192).decode("latin-1")
        headers = read_headers(reader)
        if status.split(" ")[1:2] != ["101"] or headers.get("sec-websocket-accept") != accept_key(key):
            raise ValueError("服务器未接受 WebSocket 连接（%s）" % status.strip())
        return WebSocket(sock, reader, True)
    except Exception:
        sock.close()
        raise


def ws_accept(sock, path):
    reader = sock.makefile("rb")
    request = reader.readline(8192).decode("latin-1").split()
    headers = read_headers(reader)
    key = headers.get("sec-websocket-key")
    if len(request) < 2 or request[0] != "GET" or urllib.parse.urlsplit(request[1]).path != path \
            or "websocket" not in headers.get("upgrade", "").lower() or not key:
        sock.sendall(b"HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n")
        return None
    sock.sendall(("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                  "Sec-WebSocket-Accept: %s\r\n\r\n" % accept_key(key)).encode("ascii"))
    return WebSocket(sock, reader, False)


class HubLink(object):
    """The composer's own listener: each render machine connects here and says hello first."""

    relayed = False

    def __init__(self, events, port, path):
        self.events = events
        self.path = path
        self.peers = {}
        self.lock = threading.Lock()
        self.running = True
        self.server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
        if os.name != "nt":
            self.server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        self.server.bind(("127.0.0.1", port))
        self.server.listen(16)
        threading.Thread(target=self.accept, daemon=True).start()
        events.put(("open", None, None, {}))

    def accept(self):
        while self.running:
            try:
                sock, _ = self.server.accept()
            except OSError:
                return
            threading.Thread(target=self.serve, args=(sock,), daemon=True).start()

    def serve(self, sock):
        node, ws = None, None
        try:
            sock.settimeout(15)
            ws = ws_accept(sock, self.path)
            if ws is None:
                return
            hello = json.loads(ws.receive() or "null")
            if not isinstance(hello, dict) or hello.get("type") != "hello" or not NODE.match(str(hello.get("node", ""))):
                return
            sock.settimeout(None)
            node = hello["node"]
            with self.lock:
                previous, self.peers[node] = self.peers.get(node), ws
            if previous is not None:
                previous.close()
            self.events.put(("message", node, "render", hello))
            while self.running:
                text = ws.receive()
                if text is None:
                    break
                message = json.loads(text)
                if isinstance(message, dict):
                    self.events.put(("message", node, "render", message))
        except (OSError, EOFError, ValueError):
            pass
        finally:
            if ws is not None:
                ws.close()
            else:
                sock.close()
            if node is not None:
                with self.lock:
                    current = self.peers.get(node) is ws
                    if current:
                        del self.peers[node]
                if current:
                    self.events.put(("left", node, "render", {}))

    def send(self, message, to=None):
        text = json.dumps(message)
        with self.lock:
            targets = [self.peers[to]] if to in self.peers else [] if to else list(self.peers.values())
        for ws in targets:
            try:
                ws.send_text(text)
            except OSError:
                ws.close()
        return bool(targets)

    def drop(self, node):
        with self.lock:
            ws = self.peers.get(node)
        if ws is not None:
            ws.close()

    def close(self):
        self.running = False
        self.server.close()
        with self.lock:
            peers = list(self.peers.values())
        for ws in peers:
            ws.close()


class ClientLink(object):
    """A connection out to the composer's listener or to a relay; it reconnects until closed."""

    def __init__(self, events, host, port, path, relay_hello=None):
        self.events = events
        self.host, self.port, self.path = host, port, path
        self.relay_hello = relay_hello
        self.relayed = relay_hello is not None
        self.ws = None
        self.running = True
        threading.Thread(target=self.run, daemon=True).start()

    def run(self):
        delay = 1
        while self.running:
            ws, error = None, None
            try:
                ws = ws_connect(self.host, self.port, self.path, 10)
                info = {}
                if self.relayed:
                    ws.send_text(json.dumps(self.relay_hello))
                    info = json.loads(ws.receive() or "null")
                    if not isinstance(info, dict) or info.get("type") != "ready":
                        message = info.get("message") if isinstance(info, dict) else None
                        self.events.put(("refused", None, None, {"message": message or "中转服务器拒绝了连接。"}))
                        ws.close()
                        self.pause(5)
                        continue
                ws.sock.settimeout(None)
                self.ws = ws
                delay = 1
                self.events.put(("open", None, None, info))
                while self.running:
                    text = ws.receive()
                    if text is None:
                        break
                    message = json.loads(text)
                    if not isinstance(message, dict):
                        continue
                    if not self.relayed:
                        self.events.put(("message", "compose", "compose", message))
                    elif message.get("type") in ("joined", "left") and message.get("from"):
                        self.events.put((message["type"], message["from"], message.get("role"), message))
                    else:
                        self.events.put(("message", message.get("from"), message.get("role"), message))
                error = "连接已关闭。"
            except (OSError, EOFError, ValueError) as problem:
                error = "无法连接 %s:%d：%s" % (self.host, self.port, describe(problem))
            self.ws = None
            if ws is not None:
                ws.close()
            if self.running:
                self.events.put(("down", None, None, {"message": error}))
                self.pause(delay)
                delay = min(delay * 2, 10)

    def pause(self, seconds):
        end = time.time() + seconds
        while self.running and time.time() < end:
            time.sleep(0.2)

    def send(self, message, to=None):
        ws = self.ws
        if ws is None:
            return False
        if to is not None and self.relayed:
            message = dict(message, to=to)
        try:
            ws.send_text(json.dumps(message))
            return True
        except OSError:
            ws.close()
            return False

    def drop(self, node):
        pass

    def close(self):
        self.running = False
        ws = self.ws
        if ws is not None:
            ws.close()


class Vitals(object):
    """Keeps `PriveTor.exe fleet-vitals` running and asks it for one sample every two seconds."""

    def __init__(self, install_root):
        self.install_root = install_root
        self.latest = None
        self.sampled_at = None
        self.process = None
        self.running = True
        self.lock = threading.Lock()
        threading.Thread(target=self.run, daemon=True).start()

    def run(self):
        program = os.path.join(self.install_root, "PriveTor.exe")
        if not os.path.isfile(program):
            return
        command = [program, VITALS_VERB] if os.name == "nt" else ["mono", program, VITALS_VERB]
        try:
            process = subprocess.Popen(command, cwd=self.install_root, stdin=subprocess.PIPE,
                                       stdout=subprocess.PIPE, stderr=subprocess.DEVNULL)
        except OSError:
            return
        self.process = process
        # A program that never answers (for example one that does not know the verb) is ended after
        # 30 seconds, so it cannot linger beside the backend.
        watchdog = threading.Timer(30, lambda: self.latest is None and self.stop_process())
        watchdog.daemon = True
        watchdog.start()
        while self.running:
            try:
                process.stdin.write(b"sample\n")
                process.stdin.flush()
            except OSError:
                break
            line = process.stdout.readline()
            if not line:
                break
            try:
                value = json.loads(line.decode("utf-8"))
            except ValueError:
                value = None
            if isinstance(value, dict):
                with self.lock:
                    self.latest, self.sampled_at = value, time.time()
            end = time.time() + VITALS_INTERVAL
            while self.running and time.time() < end:
                time.sleep(0.1)
        watchdog.cancel()
        self.stop_process()

    def read(self):
        with self.lock:
            return self.latest, self.sampled_at

    def stop_process(self):
        process = self.process
        if process is None or process.poll() is not None:
            return
        try:
            # End of input ends FleetVitals.Serve's loop.
            process.stdin.close()
            process.wait(3)
        except (OSError, subprocess.TimeoutExpired):
            process.kill()

    def close(self):
        self.running = False
        self.stop_process()


def legacy_gpus(vitals):
    # The MiB form of each adapter, as InterconnectView's GPU lines and FleetPerformance's legacy
    # list read it; for example 24 GiB with 6 GiB used gives total 24576 and free 18432.
    result = []
    for index, adapter in enumerate((vitals or {}).get("adapters") or []):
        if not isinstance(adapter, dict):
            continue
        total, used = adapter.get("total_gib"), adapter.get("used_gib")
        entry = {"index": index, "name": adapter.get("name") or "", "percent": adapter.get("percent"),
                 "free_mib": None, "total_mib": None}
        if isinstance(total, (int, float)) and total > 0:
            entry["total_mib"] = int(round(total * 1024))
            if isinstance(used, (int, float)):
                entry["free_mib"] = max(0, int(round((total - used) * 1024)))
        result.append(entry)
    return result


def disk_free(folder):
    try:
        return int(shutil.disk_usage(folder).free)
    except OSError:
        return None


def load_job(path):
    """The selected MRQ job as RenderReview sees it: id, SHA-256 of its bytes, shared frame bounds."""
    if not path:
        return None, "未选择当前 MRQ 任务。"
    try:
        with open(path, "rb") as handle:
            raw = handle.read()
        data = json.loads(raw.decode("utf-8-sig"))
    except OSError:
        return None, "无法读取当前 MRQ 任务。"
    except ValueError:
        return None, "当前 MRQ 任务清单格式有误。"
    if not isinstance(data, dict) or not isinstance(data.get("job_id"), str):
        return None, "当前 MRQ 任务清单缺少任务标识。"
    first, last = None, None
    items = data.get("jobs") if isinstance(data.get("jobs"), list) else []
    starts = [integer(item.get("frame_start")) if isinstance(item, dict) else None for item in items]
    ends = [integer(item.get("frame_end")) if isinstance(item, dict) else None for item in items]
    # Like RenderReview.TryFrameBounds: the intersection of every job's range, or none.
    if items and None not in starts and None not in ends and max(starts) <= min(ends):
        first, last = max(starts), min(ends)
    # The output folders the job's run writes its frames to.
    outputs = [item["output_root"] for item in items if isinstance(item, dict) and isinstance(item.get("output_root"), str)]
    return {"path": os.path.abspath(path), "folder": os.path.dirname(os.path.abspath(path)), "id": data["job_id"],
            "sha": hashlib.sha256(raw).hexdigest().upper(), "first": first, "last": last, "outputs": outputs}, None


def frames_in(folder, first, last, settled):
    """Image files of the folder whose trailing number lies in first..last, by frame number."""
    found = {}
    try:
        names = os.listdir(folder)
    except OSError:
        return found
    limit = time.time() - 2
    for name in names:
        match = FRAME.match(name)
        if not match or match.group(3).lower() not in IMAGES or name.startswith("."):
            continue
        frame = int(match.group(2))
        if (first is not None and frame < first) or (last is not None and frame > last):
            continue
        path = os.path.join(folder, name)
        try:
            info = os.stat(path)
        except OSError:
            continue
        # A file still being written (changed within the last 2 seconds) is left for a later scan.
        if settled and info.st_mtime > limit:
            continue
        found.setdefault(frame, name)
    return found


def file_sha256(path):
    digest = hashlib.sha256()
    with open(path, "rb") as handle:
        for block in iter(lambda: handle.read(1 << 20), b""):
            digest.update(block)
    return digest.hexdigest().upper()


def split_frames(total, weights):
    # Largest-remainder split of `total` frames by weight, each machine getting at least one; for
    # example 10 frames by weights 3 and 1 gives 8 and 2 (7.5 and 2.5, remainder to the first).
    scale = sum(weights)
    shares = [total * weight / scale if scale > 0 else total / len(weights) for weight in weights]
    counts = [max(1, int(share)) for share in shares]
    while sum(counts) > total:
        counts[counts.index(max(counts))] -= 1
    while sum(counts) < total:
        gaps = [share - count for share, count in zip(shares, counts)]
        counts[gaps.index(max(gaps))] += 1
    return counts


def endpoint_address(url, rewrite):
    """(host, port, path) on this machine for a ws:// endpoint; only loopback is used."""
    parts = urllib.parse.urlsplit(url or "")
    if parts.scheme != "ws" or not parts.hostname:
        raise ProfileError("此替身后台只连接本机的 ws:// 地址：%s" % (url or "（空）"))
    try:
        port = parts.port or 80
    except ValueError:
        raise ProfileError("互联地址的端口无效：%s" % url)
    # The LAN address the composer advertises belongs to this machine; it is reached on loopback.
    host = "127.0.0.1" if rewrite else parts.hostname
    if host not in LOOPBACK:
        raise ProfileError("此替身后台只连接本机 127.0.0.1，不连接 %s。" % parts.hostname)
    return host, port, parts.path or "/"


def make_code(fields):
    raw = json.dumps(fields, separators=(",", ":")).encode("utf-8")
    code = CODE_PREFIX + base64.urlsafe_b64encode(raw).decode("ascii").rstrip("=")
    # InterconnectResume.LooksLikeCode accepts at most 1024 characters after the prefix.
    if len(code) - len(CODE_PREFIX) > 1024:
        raise ProfileError("中转地址或密钥过长，无法放入连接码。")
    return code


def read_code(code):
    if not isinstance(code, str) or not re.match(r"\Aqx1:[A-Za-z0-9_-]{1,1024}\Z", code):
        raise ProfileError("请使用主控电脑生成的互联连接码。")
    body = code[len(CODE_PREFIX):]
    try:
        fields = json.loads(base64.urlsafe_b64decode(body + "=" * (-len(body) % 4)).decode("utf-8"))
    except (ValueError, TypeError):
        raise ProfileError("互联连接码无法识别，请重新复制。")
    if not isinstance(fields, dict) or not isinstance(fields.get("e"), str) or not isinstance(fields.get("k"), str):
        raise ProfileError("互联连接码无法识别，请重新复制。")
    return fields


class Station(object):
    """Another machine as this one last heard from it."""

    def __init__(self, node):
        self.id = node
        self.computer = ""
        self.verified = False
        self.connected = False
        self.last_seen = None
        self.received_at = None
        self.paused = False
        self.ready_issue = ""
        self.disk_free_bytes = None
        self.gpus = []
        self.vitals = None
        self.work = None
        self.log = ""
        self.job_id = None
        self.job_sha = None
        self.rate = None

    def update(self, message, moment):
        self.computer = str(message.get("computer") or self.computer)[:64]
        self.last_seen = self.received_at = moment
        self.paused = message.get("paused") is True
        self.ready_issue = str(message.get("ready_issue") or "")
        self.disk_free_bytes = integer(message.get("disk_free_bytes"))
        self.gpus = [gpu for gpu in message.get("gpus") or [] if isinstance(gpu, dict)][:8]
        self.vitals = message.get("vitals") if isinstance(message.get("vitals"), dict) else None
        self.work = message.get("work") if isinstance(message.get("work"), dict) else None
        self.log = str(message.get("log") or "")[-4000:]
        self.job_id = message.get("job_id")
        self.job_sha = message.get("job_sha256")

    def online(self, moment):
        return self.connected and self.last_seen is not None and moment - self.last_seen < OFFLINE_AFTER

    def estimate(self):
        # Without measured speed, total video memory stands in for the GPU model's capability.
        memory = sum(gpu.get("total_mib") or 0 for gpu in self.gpus if isinstance(gpu.get("total_mib"), int))
        return memory / 1024.0 if memory > 0 else 1.0

    def best_gpu(self, minimum):
        usable = [gpu for gpu in self.gpus if minimum <= 0 or (gpu.get("free_mib") or 0) >= minimum]
        usable.sort(key=lambda gpu: gpu.get("free_mib") or 0, reverse=True)
        return (usable[0].get("name") or "") if usable else ""

    def wire(self, moment, label):
        age = None if self.last_seen is None else max(0, int(moment - self.last_seen))
        return {"id": self.id, "computer": self.computer, "role": label, "online": self.online(moment),
                "heartbeat_age": age, "ready_issue": self.ready_issue, "paused": self.paused,
                "disk_free_bytes": self.disk_free_bytes, "gpus": self.gpus, "vitals": self.vitals,
                "received_at": self.received_at, "active": self.work, "log": self.log}


class Backend(object):
    def __init__(self, state_directory, profile):
        self.state_directory = state_directory
        self.profile = profile
        self.id = profile.get("resume_id")
        if not isinstance(self.id, str) or not NODE.match(self.id):
            raise ProfileError("自动重连会话标识无效。")
        self.role = profile.get("role")
        if self.role not in ("compose", "render"):
            raise ProfileError("互联角色无效。")
        self.account = bool(profile.get("token"))
        self.listen_token = str(profile.get("listen_token") or "")
        self.computer = (os.environ.get("COMPUTERNAME") or socket.gethostname())[:64]
        self.folder = os.path.abspath(str(profile.get("folder") or os.path.join(state_directory, "Files")))
        self.log_folder = profile.get("log_folder") if isinstance(profile.get("log_folder"), str) else None
        self.job_path = profile.get("job") if isinstance(profile.get("job"), str) else None
        # An account profile carries no allow_work: a machine the account set to compute takes
        # its scheduler's work, which is what assigning the role means.
        self.allow_work = profile.get("allow_work") is True or self.account
        self.paused = profile.get("pause_work") is True
        self.pool = [str(name).strip().lower() for name in profile.get("render_pool") or [] if str(name).strip()]
        self.video = profile.get("video") if isinstance(profile.get("video"), dict) else None
        self.stop_path = os.path.join(state_directory, "stop-" + self.id)
        self.status_path = os.path.join(state_directory, "status.json")
        self.commands = os.path.join(state_directory, "commands")
        self.install_root = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
        self.events = queue.Queue()
        self.lines = collections.deque(maxlen=40)
        self.stations = {}
        self.state = "connecting"
        self.error = ""
        self.group = None
        self.link = None
        self.node = self.id
        self.transferred = 0
        self.job, self.job_issue, self.job_stamp = None, "未选择当前 MRQ 任务。", None
        # Composer side.
        self.assignments = []
        self.dispatch_range = None
        self.dispatched_at = None
        self.accepted = {}
        self.preview = (None, None)
        self.video_status = ""
        self.video_done = None
        self.video_thread = None
        self.partials = {}
        # Render side.
        self.compose_node = None
        self.work = None
        self.work_refused = False
        self.acked = set()
        self.failures = {}
        self.pending = []
        self.in_flight = None
        self.ack = threading.Event()
        self.ack_result = None
        self.work_lock = threading.Lock()
        self.ready_issue = ""
        self.vitals = Vitals(self.install_root)

    # ----- start and stop -----

    def start(self):
        os.makedirs(self.commands, exist_ok=True)
        self.refresh_job()
        endpoint = self.profile.get("endpoint")
        if self.role == "compose":
            if not os.path.isdir(self.folder):
                raise ProfileError("接收目录不存在：%s" % self.folder)
            if self.account:
                self.group = self.account_group()
                host, port, path = endpoint_address(endpoint, False)
                self.link = ClientLink(self.events, host, port, path, self.account_hello())
            elif self.profile.get("listen") is True:
                host, port, path = endpoint_address(endpoint, True)
                self.group = self.manual_group()
                code = make_code({"v": 1, "e": endpoint, "k": self.listen_token, "g": self.group})
                try:
                    self.link = HubLink(self.events, port, path)
                except OSError as error:
                    raise OSError("无法在本机端口 %d 等待连接：%s" % (port, describe(error)))
                emit("code", code=code)
            else:
                host, port, path = endpoint_address(endpoint, False)
                key = str(self.profile.get("relay_key") or "")
                self.group = self.manual_group()
                code = make_code({"v": 1, "e": endpoint, "k": self.listen_token, "g": self.group, "r": self.group, "rk": key})
                self.link = ClientLink(self.events, host, port, path, {
                    "type": "hello", "relay_key": key, "room": self.group, "node": self.id,
                    "role": "compose", "computer": self.computer})
                emit("code", code=code)
        else:
            if self.account:
                self.group = self.account_group()
                host, port, path = endpoint_address(endpoint, False)
                self.link = ClientLink(self.events, host, port, path, self.account_hello())
            else:
                fields = read_code(self.profile.get("code"))
                if fields.get("r"):
                    host, port, path = endpoint_address(fields["e"], False)
                    self.link = ClientLink(self.events, host, port, path, {
                        "type": "hello", "relay_key": str(fields.get("rk") or ""), "room": fields["r"],
                        "node": self.id, "role": "render", "computer": self.computer})
                else:
                    host, port, path = endpoint_address(fields["e"], True)
                    self.link = ClientLink(self.events, host, port, path)
                self.join_key = fields["k"]
            os.makedirs(self.folder, exist_ok=True)
            threading.Thread(target=self.send_frames, daemon=True).start()
        self.note("互联后台已启动 · " + ("主控" if self.role == "compose" else "渲染"))

    def account_group(self):
        group = self.profile.get("account_group")
        if not isinstance(group, str) or not re.match(r"\Aaccount_[0-9a-f]{24}\Z", group):
            raise ProfileError("账号同步组无效，请重新登录。")
        return group

    def account_hello(self):
        return {"type": "hello", "token": self.profile.get("token"), "group": self.group, "role": self.role,
                "revision": self.profile.get("account_revision"), "computer": self.computer}

    def manual_group(self):
        return "link_" + hashlib.sha256(("group:" + self.listen_token).encode("utf-8")).hexdigest()[:24]

    def run(self):
        next_beat = next_status = 0
        while not os.path.exists(self.stop_path):
            self.drain(0.25)
            self.handle_commands()
            moment = time.time()
            if moment >= next_beat:
                self.beat()
                next_beat = moment + HEARTBEAT
            if moment >= next_status:
                self.write_status()
                next_status = moment + 1
        self.shutdown()

    def shutdown(self):
        self.link.send({"type": "bye"})
        self.link.close()
        self.vitals.close()
        self.state = "disconnected"
        for station in self.stations.values():
            station.connected = False
        self.write_status()

    # ----- events from the link -----

    def drain(self, timeout):
        try:
            event = self.events.get(timeout=timeout)
        except queue.Empty:
            return
        while True:
            self.handle(*event)
            try:
                event = self.events.get_nowait()
            except queue.Empty:
                return

    def handle(self, kind, node, role, message):
        moment = time.time()
        if kind == "open":
            if self.role == "compose":
                self.state, self.error = "connected", ""
                self.note("已在%s等待渲染电脑" % ("中转服务器" if self.link.relayed else "本机"))
            else:
                if message.get("node"):
                    self.node = message["node"]
                self.error = ""
                self.hello()
        elif kind in ("down", "refused"):
            self.error = message.get("message") or ""
            if self.state != "connecting":
                self.state = "reconnecting"
            for station in self.stations.values():
                station.connected = False
            if self.role == "render":
                self.compose_node = None
        elif kind == "joined":
            if self.role == "render" and role == "compose":
                self.hello()
        elif kind == "left":
            station = self.stations.get("compose" if self.role == "render" else node)
            if station is not None and (self.role == "compose" or role == "compose"):
                station.connected = False
                self.note(station.computer + " 已离开")
        elif kind == "message":
            if self.role == "compose" and role == "render":
                self.composer_message(node, message, moment)
            elif self.role == "render" and role == "compose":
                self.render_message(node, message, moment)

    def hello(self):
        self.link.send({"type": "hello", "node": self.id, "key": getattr(self, "join_key", None),
                        "computer": self.computer, "role": "render"})

    def composer_message(self, node, message, moment):
        kind = message.get("type")
        if kind == "hello":
            # A manual join must carry this session's listen token, which only the code holds; on
            # an account relay the relay has already checked the account token.
            if not self.account and not hmac.compare_digest(str(message.get("key") or ""), self.listen_token):
                self.link.send({"type": "refused", "message": "连接码无效或已过期，请向主控电脑重新获取。"}, to=node)
                self.link.drop(node)
                self.note("拒绝了一台连接码无效的电脑")
                return
            station = self.stations.get(node) or Station(node)
            self.stations[node] = station
            station.computer = str(message.get("computer") or station.computer)[:64]
            station.verified = station.connected = True
            station.last_seen = moment
            self.link.send({"type": "welcome", "group": self.group}, to=node)
            self.send_state(node)
            for assignment in self.assignments:
                if assignment["node"] == node and assignment["phase"] not in ENDED:
                    self.send_assignment(assignment)
            self.note(station.computer + " 已加入")
            return
        station = self.stations.get(node)
        if station is None or not station.verified:
            # A machine this composer has not verified (for example after the composer restarted
            # on a relay) is asked to say hello again.
            self.link.send({"type": "rehello"}, to=node)
            return
        station.connected = True
        station.last_seen = moment
        if kind == "state":
            station.update(message, moment)
            self.merge_work(station)
        elif kind == "frame":
            self.receive_frame(station, message)
        elif kind == "bye":
            station.connected = False
            self.note(station.computer + " 已断开")

    def render_message(self, node, message, moment):
        kind = message.get("type")
        station = self.stations.get("compose") or Station("compose")
        self.stations["compose"] = station
        if kind == "welcome":
            first = self.state != "connected"
            self.compose_node = node
            self.group = message.get("group") if isinstance(message.get("group"), str) else self.group
            self.state, self.error = "connected", ""
            station.verified = station.connected = True
            station.last_seen = moment
            write_json(os.path.join(self.state_directory, "session-%s.json" % self.id), {"node": self.id, "verified_peer": True})
            if first:
                self.note("已连接主控")
            self.send_state()
        elif kind == "refused":
            raise ProfileError(message.get("message") or "主控电脑拒绝了连接。")
        elif kind == "rehello":
            self.hello()
        elif kind == "state":
            station.update(message, moment)
            station.connected = True
        elif kind == "assign":
            station.last_seen = moment
            self.assign(message)
        elif kind == "frame_ack":
            self.ack_result = message
            self.ack.set()
        elif kind == "bye":
            station.connected = False
            self.note("主控已断开")

    # ----- periodic work -----

    def note(self, text):
        self.lines.append(clock() + " " + text)

    def log_text(self):
        text = "\n".join(list(self.lines)[-12:])
        if self.log_folder:
            try:
                with open(os.path.join(self.log_folder, "controller.log"), "rb") as handle:
                    handle.seek(0, os.SEEK_END)
                    handle.seek(max(0, handle.tell() - 16384))
                    tail = handle.read().decode("utf-8", "replace").splitlines()[-8:]
                text += "\ncontroller.log\n" + "\n".join(tail)
            except OSError:
                pass
        return text[-4000:]

    def refresh_job(self):
        try:
            info = os.stat(self.job_path) if self.job_path else None
            stamp = (info.st_mtime, info.st_size) if info else None
        except OSError:
            stamp = "missing"
        if stamp != self.job_stamp or self.job is None:
            self.job_stamp = stamp
            self.job, self.job_issue = load_job(self.job_path)

    def job_status(self):
        if self.job is None:
            return None
        status = read_json(os.path.join(self.job["folder"], "status.json"))
        return status if isinstance(status, dict) and status.get("job_id") == self.job["id"] else None

    def local_message(self):
        vitals, sampled = self.vitals.read()
        return {"type": "state", "computer": self.computer, "role": self.role, "paused": self.paused,
                "ready_issue": self.ready_issue, "disk_free_bytes": disk_free(self.folder),
                "gpus": legacy_gpus(vitals), "vitals": vitals, "sampled_at": sampled, "log": self.log_text(),
                "job_id": self.job["id"] if self.job else None, "job_sha256": self.job["sha"] if self.job else None,
                "work": self.work if self.role == "render" else None}

    def send_state(self, to=None):
        if self.role == "render":
            to = self.compose_node
            if to is None:
                return
        self.link.send(self.local_message(), to=to)

    def beat(self):
        self.refresh_job()
        if self.role == "render":
            self.follow_work()
            self.ready_issue = self.readiness()
        else:
            self.check_video()
        if self.state == "connected":
            self.send_state()

    # ----- render side -----

    def readiness(self):
        if self.job is None:
            return self.job_issue.rstrip("。")
        if not self.allow_work:
            return "未允许主控启动 MRQ 任务"
        if self.work is not None and self.work["phase"] not in ENDED:
            return ""
        status = self.job_status()
        if status is None or status.get("phase") != "awaiting_confirmation":
            return "本机任务不在待确认状态"
        return ""

    def assign(self, message):
        first, last = integer(message.get("first")), integer(message.get("last"))
        if first is None or last is None or last < first:
            return
        work = {"node": self.node, "computer": self.computer, "gpu": message.get("gpu") or "", "phase": "assigned",
                "first": first, "last": last, "target_first": integer(message.get("target_first")),
                "target_last": integer(message.get("target_last")), "frame_progress": 0, "frames": last - first + 1,
                "received": 0, "waiting_for": None, "error": None, "timeline": None}
        job = self.job
        problem = None
        if self.paused:
            problem = "本机暂不接新渲染。"
        elif not self.allow_work:
            problem = "本机未允许主控启动 MRQ 任务。"
        elif job is None:
            problem = self.job_issue
        elif job["id"] != message.get("job_id") or job["sha"] != str(message.get("job_sha256") or "").upper():
            problem = "本机任务清单与主控不同。"
        elif job["first"] is not None and (first < job["first"] or last > job["last"]):
            problem = "帧段超出本机任务可选范围 %d–%d。" % (job["first"], job["last"])
        else:
            problem = self.confirm(first, last)
        if problem:
            work["phase"], work["error"] = "failed", problem
        else:
            work["phase"] = "confirming"
        with self.work_lock:
            self.work, self.work_refused = work, bool(problem)
            self.acked, self.failures, self.pending = set(), {}, []
        self.note("收到帧段 %d–%d%s" % (first, last, " · " + problem if problem else ""))
        self.send_state()

    def confirm(self, first, last):
        """Confirms the assigned range on the selected job the way the desktop's review does."""
        folder = self.job["folder"]
        path = os.path.join(folder, "confirm.json")
        if os.path.exists(os.path.join(folder, "cancel.request")) or os.path.exists(os.path.join(folder, "update-stop.request")):
            return "本机任务已取消。"
        if os.path.exists(path):
            existing = read_json(path)
            if isinstance(existing, dict) and existing.get("job_id") == self.job["id"] \
                    and existing.get("frame_start") == first and existing.get("frame_end") == last:
                return None
            return "本机任务已按其他帧段确认。"
        status = self.job_status()
        if status is None or status.get("phase") != "awaiting_confirmation":
            return "本机任务不在待确认状态。"
        receipt = {"job_id": self.job["id"], "job_sha256": self.job["sha"], "frame_tiles": 0, "cuda_stereo": False,
                   "cuda_mono": False, "render_reverse": False, "frame_start": first, "frame_end": last}
        try:
            # Created only if absent, so an existing confirmation is never overwritten.
            descriptor = os.open(path, os.O_WRONLY | os.O_CREAT | os.O_EXCL, 0o644)
        except OSError as error:
            return "无法确认本机任务：%s" % describe(error)
        with os.fdopen(descriptor, "w", encoding="utf-8") as handle:
            json.dump(receipt, handle)
        return None

    def follow_work(self):
        with self.work_lock:
            work = self.work
            # A range this machine refused is not followed; the job it names was never confirmed.
            if work is None or self.work_refused:
                return
            status = self.job_status()
            phase = status.get("phase") if status else None
            if phase:
                work["phase"] = "confirming" if phase == "awaiting_confirmation" else phase
                work["timeline"] = integer(status.get("timeline_frame"))
                if phase in ("failed", "partial", "cancelled") and status.get("message"):
                    work["error"] = str(status["message"])[:300]
            # The frames of the session's folder, then those the job's run wrote to its own output.
            local = {}
            for folder in [self.folder] + (self.job["outputs"] if self.job else []):
                for frame, name in frames_in(folder, work["first"], work["last"], True).items():
                    local.setdefault(frame, os.path.join(folder, name))
            work["frame_progress"] = len(local)
            work["received"] = len(self.acked)
            given_up = [frame for frame, count in self.failures.items() if count >= 3]
            self.pending = [(frame, local[frame]) for frame in sorted(local) if frame not in self.acked and frame not in given_up]
            waiting = len(self.pending)
            work["waiting_for"] = "待传输 %d 帧" % waiting if waiting else None
            if given_up:
                work["error"] = "%d 帧未能送达主控" % len(given_up)
            if len(self.acked) >= work["last"] - work["first"] + 1:
                work["phase"], work["waiting_for"] = "completed", None
            elif phase in ("completed", "completed_reopen_failed", "images_ready"):
                work["phase"] = "missing_frames"

    def send_frames(self):
        """Sends each finished frame of the assigned range to the composer, one file at a time."""
        while True:
            time.sleep(0.3)
            with self.work_lock:
                item = self.pending[0] if self.pending and self.compose_node is not None and self.state == "connected" else None
                work = self.work
            if item is None or work is None:
                continue
            frame, path = item
            name = os.path.basename(path)
            try:
                digest, size = file_sha256(path), os.path.getsize(path)
                self.ack.clear()
                self.ack_result = None
                sent = True
                with open(path, "rb") as handle:
                    offset = 0
                    while sent:
                        block = handle.read(CHUNK)
                        final = offset + len(block) >= size
                        sent = self.link.send({"type": "frame", "name": name, "frame": frame, "offset": offset,
                                               "size": size, "sha256": digest, "final": final,
                                               "data": base64.b64encode(block).decode("ascii")}, to=self.compose_node)
                        offset += len(block)
                        if final:
                            break
            except OSError:
                sent = False
            result = self.ack_result if sent and self.ack.wait(60) else None
            with self.work_lock:
                if self.pending and self.pending[0] == item:
                    self.pending.pop(0)
                if self.work is not work:
                    continue
                if isinstance(result, dict) and result.get("name") == name and result.get("ok") is True:
                    self.acked.add(frame)
                    self.transferred += 1
                elif sent:
                    self.failures[frame] = self.failures.get(frame, 0) + 1

    # ----- composer side -----

    def merge_work(self, station):
        reported = station.work
        for assignment in self.assignments:
            if assignment["node"] != station.id or not isinstance(reported, dict):
                continue
            if reported.get("first") == assignment["first"] and reported.get("last") == assignment["last"]:
                for key in ("phase", "gpu", "waiting_for", "error", "frame_progress", "timeline"):
                    if reported.get(key) is not None or key in ("waiting_for", "error"):
                        assignment[key] = reported.get(key)
                assignment["computer"] = station.computer

    def send_assignment(self, assignment):
        self.link.send({"type": "assign", "first": assignment["first"], "last": assignment["last"],
                        "target_first": assignment["target_first"], "target_last": assignment["target_last"],
                        "gpu": assignment["gpu"], "job_id": self.job["id"] if self.job else None,
                        "job_sha256": self.job["sha"] if self.job else None}, to=assignment["node"])

    def receive_frame(self, station, message):
        name, frame = message.get("name"), integer(message.get("frame"))
        offset, size = integer(message.get("offset")), integer(message.get("size"))
        assignment = next((item for item in self.assignments if item["node"] == station.id and frame is not None
                           and item["first"] <= frame <= item["last"]), None)

        def answer(ok, error=None):
            self.link.send({"type": "frame_ack", "name": name, "frame": frame, "ok": ok, "error": error}, to=station.id)

        match = FRAME.match(name) if isinstance(name, str) else None
        if assignment is None or match is None or os.path.basename(name) != name or name.startswith(".") \
                or int(match.group(2)) != frame or match.group(3).lower() not in IMAGES or offset is None or size is None:
            answer(False, "不在本轮分配中的帧文件。")
            return
        partial = os.path.join(self.folder, ".%s.%s.part" % (name, station.id[:8]))
        try:
            data = base64.b64decode(message.get("data") or "", validate=True)
            if offset == 0:
                self.partials[partial] = 0
                handle = open(partial, "wb")
            elif self.partials.get(partial) == offset:
                handle = open(partial, "ab")
            else:
                answer(False, "帧文件传输不连续。")
                return
            with handle:
                handle.write(data)
            self.partials[partial] = offset + len(data)
            if message.get("final") is not True:
                return
            del self.partials[partial]
            if os.path.getsize(partial) != size or file_sha256(partial) != str(message.get("sha256") or "").upper():
                os.remove(partial)
                answer(False, "帧文件校验失败。")
                return
            os.replace(partial, os.path.join(self.folder, name))
        except (OSError, ValueError) as error:
            self.partials.pop(partial, None)
            answer(False, "无法写入帧文件：%s" % describe(error))
            return
        self.accepted[frame] = name
        assignment.setdefault("received_frames", set()).add(frame)
        assignment["received"] = len(assignment["received_frames"])
        self.transferred += 1
        if name.lower().endswith(PREVIEWS):
            self.preview = (name, str(message.get("sha256")).upper())
        if assignment["received"] == assignment["last"] - assignment["first"] + 1 and self.dispatched_at:
            # Frames per second over the whole round, used instead of the memory estimate next time.
            station.rate = assignment["received"] / max(1.0, time.time() - self.dispatched_at)
            self.note("%s 的帧段 %d–%d 已收齐" % (station.computer, assignment["first"], assignment["last"]))
        answer(True)

    def unready(self, station, minimum, moment):
        if not station.online(moment):
            return "离线"
        if station.paused:
            return "暂不接新渲染"
        if self.pool and station.computer.lower() not in self.pool:
            return "不在参与渲染的电脑中"
        if station.ready_issue:
            return station.ready_issue
        if self.job is not None and (station.job_id != self.job["id"] or str(station.job_sha or "").upper() != self.job["sha"]):
            return "任务清单与主控不同"
        if isinstance(station.work, dict) and station.work.get("phase") not in ENDED:
            return "正在渲染其他帧段"
        if minimum > 0:
            free = [gpu.get("free_mib") for gpu in station.gpus if isinstance(gpu.get("free_mib"), int)]
            if not free:
                return "未上报显存"
            if max(free) < minimum:
                return "可用显存 %d MiB，低于 %d MiB" % (max(free), minimum)
        return None

    def plan(self, request, dispatch):
        if self.role != "compose":
            return {"ok": False, "error": "只有主控电脑可以分配渲染。"}
        first, last = integer(request.get("first")), integer(request.get("last"))
        minimum = integer(request.get("min_free_vram_mib")) or 0
        if first is None or last is None or last < first:
            return {"ok": False, "error": "结束帧需要大于或等于起始帧。"}
        if dispatch:
            if request.get("confirm") is not True:
                return {"ok": False, "error": "请先确认分配。"}
            if self.job is None:
                return {"ok": False, "error": "请先在本机选择要分配的 MRQ 任务。" if not self.job_path else self.job_issue}
            if self.job["first"] is not None and (first < self.job["first"] or last > self.job["last"]):
                return {"ok": False, "error": "帧范围超出任务可选范围 %d–%d。" % (self.job["first"], self.job["last"])}
            if any(item["phase"] not in ENDED for item in self.assignments):
                return {"ok": False, "error": "上一轮分配仍在进行，请等待完成。"}
        moment = time.time()
        candidates, reasons = [], []
        for station in sorted(self.stations.values(), key=lambda item: (item.computer.lower(), item.id)):
            if not station.verified:
                continue
            reason = self.unready(station, minimum, moment)
            if reason:
                reasons.append("%s：%s" % (station.computer or station.id[:6], reason))
            else:
                candidates.append(station)
        if not candidates:
            return {"ok": False, "error": "没有可分配的渲染电脑" + ("：" + "；".join(reasons) if reasons else "。请先让渲染电脑加入。")}
        measured = all(station.rate for station in candidates)
        weight = (lambda station: station.rate) if measured else (lambda station: station.estimate())
        total = last - first + 1
        if request.get("segments") is not True:
            candidates = [max(candidates, key=weight)]
        elif len(candidates) > total:
            keep = sorted(candidates, key=weight, reverse=True)[:total]
            candidates = [station for station in candidates if station in keep]
        assignments, start = [], first
        for station, count in zip(candidates, split_frames(total, [weight(station) for station in candidates])):
            end = start + count - 1
            assignments.append({"node": station.id, "computer": station.computer, "gpu": station.best_gpu(minimum),
                                "first": start, "last": end, "target_first": start, "target_last": end,
                                "estimated": not measured})
            start = end + 1
        if dispatch:
            self.assignments = [dict(item, phase="assigned", received=0, frame_progress=None, waiting_for=None,
                                     error=None, timeline=None) for item in assignments]
            self.dispatch_range = (first, last)
            self.dispatched_at = moment
            self.accepted = {}
            for assignment in self.assignments:
                self.send_assignment(assignment)
            self.note("已分配帧 %d–%d 给 %d 台电脑" % (first, last, len(assignments)))
        return {"ok": True, "assignments": assignments}

    def check_video(self):
        if not self.video or self.video_thread is not None:
            return
        first, last = integer(self.video.get("first")), integer(self.video.get("last"))
        try:
            fps = float(str(self.video.get("fps") or "").strip())
        except ValueError:
            fps = 0
        if first is None or last is None or last < first or not fps > 0:
            self.video_status = "MP4 设置无效"
            return
        present = frames_in(self.folder, first, last, True)
        total = last - first + 1
        if len(present) < total:
            self.video_status = "MP4 待收齐 %d/%d 帧" % (len(present), total)
            return
        patterns = set()
        for name in present.values():
            match = FRAME.match(name)
            patterns.add((match.group(1), len(match.group(2)), match.group(3)))
        key = (first, last, fps, tuple(sorted(patterns)))
        if key == self.video_done:
            return
        if len(patterns) != 1:
            self.video_status = "帧文件命名不一致，无法合成 MP4"
            return
        self.video_thread = threading.Thread(target=self.encode, args=(key, first, last, fps, patterns.pop()), daemon=True)
        self.video_status = "正在合成 MP4"
        self.video_thread.start()

    def encode(self, key, first, last, fps, pattern):
        prefix, width, extension = pattern
        output = "%s%d-%d.mp4" % (prefix.rstrip("._- ") + "_" if prefix.rstrip("._- ") else "interconnect_", first, last)
        command = ["ffmpeg", "-hide_banner", "-loglevel", "error", "-y", "-framerate", repr(fps), "-start_number", str(first),
                   "-i", os.path.join(self.folder, "%s%%0%dd%s" % (prefix.replace("%", "%%"), width, extension)),
                   "-frames:v", str(last - first + 1), "-vf", "scale=trunc(iw/2)*2:trunc(ih/2)*2",
                   "-c:v", "libx264", "-pix_fmt", "yuv420p", os.path.join(self.folder, output)]
        try:
            result = subprocess.run(command, stdout=subprocess.DEVNULL, stderr=subprocess.PIPE, timeout=3600)
            message = result.stderr.decode("utf-8", "replace").strip().splitlines()
            self.video_status = "MP4 已合成 · " + output if result.returncode == 0 \
                else "MP4 合成失败 · " + (message[-1] if message else "ffmpeg 退出码 %d" % result.returncode)
        except (OSError, subprocess.TimeoutExpired) as error:
            self.video_status = "MP4 合成失败 · " + describe(error)
        self.note(self.video_status)
        self.video_done = key
        self.video_thread = None

    # ----- commands and status -----

    def handle_commands(self):
        try:
            names = sorted(name for name in os.listdir(self.commands) if name.endswith(".json"))
        except OSError:
            return
        for name in names:
            path = os.path.join(self.commands, name)
            request = read_json(path)
            try:
                os.remove(path)
            except OSError:
                continue
            reply = self.command(request)
            reply.setdefault("error", None)
            reply.setdefault("assignments", [])
            write_json(path[:-len(".json")] + ".reply", reply)

    def command(self, request):
        if not isinstance(request, dict):
            return {"ok": False, "error": "互联请求格式有误。"}
        if self.state != "connected" or request.get("group") != self.group:
            return {"ok": False, "error": "互联会话已变化，请等待连接成功后重试。"}
        action = request.get("action")
        if action == "pause":
            self.paused = request.get("paused") is True
            self.note("暂不接新渲染" if self.paused else "恢复接单")
            self.send_state()
            return {"ok": True, "paused": self.paused}
        if action in ("plan", "dispatch"):
            return self.plan(request, action == "dispatch")
        return {"ok": False, "error": "未知的互联请求。"}

    def write_status(self):
        moment = time.time()
        vitals, sampled = self.vitals.read()
        label = {"compose": "主调度", "render": "子计算"} if self.account else {"compose": "主控", "render": "渲染"}
        stations = [station.wire(moment, label["compose" if station.id == "compose" else "render"])
                    for station in self.stations.values() if station.verified]
        if self.role == "compose":
            assignments = [dict((key, value) for key, value in item.items() if key != "received_frames") for item in self.assignments]
            local_work = None
            scope = self.dispatch_range or ((self.job["first"], self.job["last"]) if self.job else (None, None))
            accepted = len([frame for frame in self.accepted if scope[0] is not None and scope[0] <= frame <= scope[1]])
        else:
            with self.work_lock:
                local_work = dict(self.work) if self.work else None
            assignments = [local_work] if local_work else []
            scope = (local_work["first"], local_work["last"]) if local_work else \
                ((self.job["first"], self.job["last"]) if self.job else (None, None))
            accepted = None
        ready_job = {"id": self.job["id"], "job_sha256": self.job["sha"], "first": scope[0], "last": scope[1]} if self.job else None
        preview, digest = self.preview
        write_json(self.status_path, {
            "resume_id": self.id, "state": self.state, "group": self.group, "role": self.role,
            "error": self.error, "video_status": self.video_status if self.role == "compose" else "",
            "paused": self.paused, "transferred": self.transferred, "directory": self.folder,
            "disk_free_bytes": disk_free(self.folder), "local_computer": self.computer,
            "local_gpu": legacy_gpus(vitals), "local_vitals": vitals, "local_sampled_at": sampled,
            "local_work": local_work, "assignments": assignments, "stations": stations,
            "accepted_frames": accepted, "ready_job": ready_job, "preview_file": preview,
            "preview_sha256": digest, "updated": moment})


def main(arguments):
    if len(arguments) != 2 or arguments[0] != "--background":
        sys.stderr.write("usage: selvefen_interconnect.py --background <state directory>\n")
        return 2
    state_directory = os.path.abspath(arguments[1])
    try:
        profile = json.loads(sys.stdin.buffer.readline().decode("utf-8"))
        if not isinstance(profile, dict):
            raise ValueError
    except ValueError:
        emit("error", message="互联设置无效。")
        return 0
    backend = None
    try:
        backend = Backend(state_directory, profile)
        backend.start()
        backend.run()
        return 0
    except ProfileError as error:
        # A profile that cannot work ends the session; a restart would fail the same way.
        emit("error", message=str(error))
        if backend is not None and backend.link is not None:
            backend.shutdown()
        elif backend is not None:
            backend.vitals.close()
        return 0
    except OSError as error:
        emit("error", message=describe(error))
        if backend is not None:
            backend.vitals.close()
        return 1


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
