#!/usr/bin/env python3
# Stand-in for the chat model servers that Post/selvefen_local_ai.py talks to: a local Ollama
# (GET /api/tags, POST /api/chat) and an OpenAI-style cloud API (GET /v1/models,
# POST /v1/chat/completions, also without the /v1 prefix). It listens on 127.0.0.1 only. There is
# no model: each answer is computed from the messages received (counts and a digest of the last
# user message), written in the markdown the chat transcript shows (heading, list, bold, inline
# code, code block). The cloud endpoints answer 401 unless the Bearer key equals the expected key.
#
#   python3 stubs/ai/server.py PORT [--key KEY] [--model NAME ...] [--delay SECONDS]
#
# The expected key comes from --key or SELVEFEN_AI_KEY (default "selvefen-test-key"); --model
# names the models offered (default qwen3.5:4b, the client's default); --delay holds each chat
# answer that long, so a running reply can be stopped. PORT 0 takes a free port; the first line
# printed names the address.
import argparse
import hashlib
import json
import os
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def digest(messages, model, options):
    """Describes what was received, so the client's request can be read back from the answer."""
    roles = {}
    for item in messages:
        roles[item.get("role", "?")] = roles.get(item.get("role", "?"), 0) + 1
    users = [item.get("content") or "" for item in messages if item.get("role") == "user"]
    last = users[-1] if users else ""
    first_line = last.strip().splitlines()[0] if last.strip() else ""
    system = "".join(item.get("content") or "" for item in messages if item.get("role") == "system")
    parts = ["### 模型 " + model + " 收到 " + str(len(messages)) + " 条消息"]
    parts += ["- " + role + " " + str(count) for role, count in sorted(roles.items())]
    parts += [
        "最后一条用户消息 **" + str(len(last)) + "** 个字符、" + str(len(last.splitlines())) + " 行，" +
        "SHA-256 前 12 位 `" + hashlib.sha256(last.encode("utf-8")).hexdigest()[:12] + "`：",
        "「" + (first_line[:80] + ("…" if len(first_line) > 80 else "")) + "」",
        "系统提示 " + str(len(system)) + " 个字符" + ("，含摘要" if "摘要" in system else "") + "。",
    ]
    if options:
        parts += ["选项：", "```json", json.dumps(options, ensure_ascii=False, sort_keys=True), "```"]
    return "\n".join(parts)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def send_json(self, status, value, content_type="application/json; charset=utf-8"):
        body = value if isinstance(value, bytes) else json.dumps(value, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def read_json(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            value = json.loads(self.rfile.read(length).decode("utf-8"))
        except ValueError:
            return None
        return value if isinstance(value, dict) else None

    def authorised(self):
        if self.headers.get("Authorization") == "Bearer " + self.server.key:
            return True
        self.send_json(401, {"error": {"message": "Incorrect API key provided.", "type": "invalid_request_error",
                                       "code": "invalid_api_key"}})
        return False

    def cloud_path(self):
        path = self.path.split("?")[0]
        return path[3:] if path.startswith("/v1/") else path

    def do_GET(self):
        if self.path == "/api/tags":
            self.send_json(200, {"models": [{"name": name, "model": name, "size": 0,
                                             "details": {"format": "stub"}} for name in self.server.models]})
        elif self.cloud_path() == "/models":
            if self.authorised():
                self.send_json(200, {"object": "list", "data": [{"id": name, "object": "model", "owned_by": "selvefen-stub"}
                                                                for name in self.server.models]})
        else:
            self.send_json(404, {"error": "not found"})

    def do_POST(self):
        if self.path == "/api/chat":
            self.ollama_chat()
        elif self.cloud_path() == "/chat/completions":
            if self.authorised():
                self.openai_chat()
        else:
            self.send_json(404, {"error": "not found"})

    def request_fields(self):
        request = self.read_json()
        if request is None or not isinstance(request.get("messages"), list) or not request.get("model"):
            return None, None
        return request, [item for item in request["messages"] if isinstance(item, dict)]

    def ollama_chat(self):
        request, messages = self.request_fields()
        time.sleep(self.server.delay)
        if request is None:
            return self.send_json(400, {"error": "model and messages are required"})
        model = request["model"]
        if model not in self.server.models:
            return self.send_json(404, {"error": "model '" + model + "' not found"})
        answer = digest(messages, model, request.get("options"))
        done = {"model": model, "created_at": time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime()), "done": True,
                "done_reason": "stop", "prompt_eval_count": sum(len(item.get("content") or "") for item in messages),
                "eval_count": len(answer)}
        if request.get("stream", True) is False:
            done["message"] = {"role": "assistant", "content": answer}
            return self.send_json(200, done)
        # Ollama streams by default: one JSON object per line, the last one with done=true.
        chunk = {"model": model, "created_at": done["created_at"], "message": {"role": "assistant", "content": answer},
                 "done": False}
        done["message"] = {"role": "assistant", "content": ""}
        lines = (json.dumps(chunk, ensure_ascii=False) + "\n" + json.dumps(done, ensure_ascii=False) + "\n").encode("utf-8")
        self.send_json(200, lines, "application/x-ndjson")

    def openai_chat(self):
        request, messages = self.request_fields()
        time.sleep(self.server.delay)
        if request is None:
            return self.send_json(400, {"error": {"message": "model and messages are required", "type": "invalid_request_error"}})
        model = request["model"]
        if model not in self.server.models:
            return self.send_json(404, {"error": {"message": "The model `" + model + "` does not exist.",
                                                  "type": "invalid_request_error", "code": "model_not_found"}})
        answer = digest(messages, model, None)
        prompt = sum(len(item.get("content") or "") for item in messages)
        self.send_json(200, {
            "id": "chatcmpl-" + hashlib.sha256(json.dumps(messages, sort_keys=True).encode("utf-8")).hexdigest()[:24],
            "object": "chat.completion", "created": int(time.time()), "model": model,
            "choices": [{"index": 0, "message": {"role": "assistant", "content": answer}, "finish_reason": "stop"}],
            "usage": {"prompt_tokens": prompt, "completion_tokens": len(answer), "total_tokens": prompt + len(answer)}})

    def log_message(self, format, *args):
        sys.stderr.write("ai-stub " + (format % args) + "\n")


def main():
    parser = argparse.ArgumentParser(description="Ollama- and OpenAI-style chat server stand-in on 127.0.0.1.")
    parser.add_argument("port", type=int)
    parser.add_argument("--key", default=os.environ.get("SELVEFEN_AI_KEY", "selvefen-test-key"))
    parser.add_argument("--model", action="append", dest="models")
    parser.add_argument("--delay", type=float, default=0)
    options = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", options.port), Handler)
    server.key = options.key
    server.models = options.models or ["qwen3.5:4b"]
    server.delay = options.delay
    print("ai stub on http://127.0.0.1:%d (models: %s)" % (server.server_address[1], ", ".join(server.models)), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
