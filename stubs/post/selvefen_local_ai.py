# Stand-in for Post/selvefen_local_ai.py, the AI chat backend that LocalAiClient (LocalAi.cs) runs as
# `python.exe -B -X utf8 selvefen_local_ai.py`. It reads one request object from stdin, calls the
# configured chat API over HTTP (Ollama's /api/chat for "local", an OpenAI-style chat/completions
# endpoint with a Bearer key for "cloud") and writes exactly one reply object to stdout. It carries
# no render tools: "tools" and "render_draft" stay empty unless the model's reply carries them.
# Standard library only.
import json
import sys
import urllib.error
import urllib.parse
import urllib.request

MASK = "••••••••"
CHECK_TIMEOUT = 20
CHAT_TIMEOUT = 600
# Older turns are folded into the summary once the history sent with a question grows past this
# many characters; the client then drops the same number of messages (LocalAiChat: reply.dropped).
HISTORY_BUDGET = 24000
SUMMARY_LIMIT = 4000


class ServiceError(Exception):
    def __init__(self, message, status=0):
        Exception.__init__(self, message)
        self.status = status


def base_address(request):
    cloud = request.get("provider") == "cloud"
    address = (request.get("cloud_address") if cloud else request.get("address")) or ""
    address = address.strip().rstrip("/")
    if not address:
        raise ServiceError("请在模型设置中填写" + ("云端 API 的 HTTPS 地址。" if cloud else "本机 Ollama 地址。"))
    parsed = urllib.parse.urlsplit(address)
    if parsed.scheme not in ("http", "https") or not parsed.hostname:
        raise ServiceError("模型服务地址无效：" + address)
    return address


def openai_url(base, name):
    # "https://host" and "https://host/v1" both name the same OpenAI-style API root.
    if base.endswith("/chat/completions"):
        base = base[: -len("/chat/completions")]
    root = base if base.endswith("/v1") else base + "/v1"
    return root + "/" + name


def call(url, body, key, timeout):
    headers = {"Accept": "application/json"}
    data = None
    if body is not None:
        data = json.dumps(body, ensure_ascii=False).encode("utf-8")
        headers["Content-Type"] = "application/json; charset=utf-8"
    if key:
        headers["Authorization"] = "Bearer " + key
    host = urllib.parse.urlsplit(url).hostname or ""
    # A loopback model server is reached directly, never through a proxy from the environment.
    handlers = [urllib.request.ProxyHandler({})] if host in ("127.0.0.1", "localhost", "::1") else []
    opener = urllib.request.build_opener(*handlers)
    try:
        with opener.open(urllib.request.Request(url, data=data, headers=headers), timeout=timeout) as response:
            text = response.read().decode("utf-8")
    except urllib.error.HTTPError as error:
        detail = error.read().decode("utf-8", "replace")
        raise ServiceError(http_message(error.code, detail), error.code)
    except (urllib.error.URLError, OSError) as error:
        reason = getattr(error, "reason", error)
        raise ServiceError("无法连接模型服务（" + url + "）：" + str(reason))
    try:
        return json.loads(text)
    except ValueError:
        raise ServiceError("模型服务返回的不是 JSON（" + url + "）。")


def http_message(status, detail):
    text = detail.strip()
    try:
        value = json.loads(text)
        error = value.get("error") if isinstance(value, dict) else None
        text = error.get("message", "") if isinstance(error, dict) else (error or text)
    except ValueError:
        pass
    text = str(text)[:300]
    if status == 401:
        return "API 密钥未通过认证（HTTP 401）。" + (" " + text if text else "")
    return "模型服务返回 HTTP " + str(status) + "。" + (" " + text if text else "")


def model_of(request):
    model = (request.get("model") or "").strip()
    if not model:
        raise ServiceError("请在模型设置中填写模型名称。")
    return model


def check(request, key):
    base = base_address(request)
    model = model_of(request)
    if request.get("provider") == "cloud":
        listed = call(openai_url(base, "models"), None, key, CHECK_TIMEOUT)
        names = [item.get("id") for item in listed.get("data") or [] if isinstance(item, dict)]
        where = "云端 API"
    else:
        listed = call(base + "/api/tags", None, None, CHECK_TIMEOUT)
        names = [item.get("name") for item in listed.get("models") or [] if isinstance(item, dict)]
        where = "本机 Ollama"
    # Ollama lists an untagged model as "name:latest".
    if model not in names and model + ":latest" not in names:
        raise ServiceError(where + " 中没有模型 " + model + "。可用模型：" + ("、".join(n for n in names if n) or "无"))
    return {"model": model, "answer": ""}


def fold_history(history, summary):
    """Drops the oldest messages while the history is over budget and adds them to the summary."""
    dropped = 0
    size = sum(len(item.get("content") or "") for item in history)
    lines = []
    # Whole exchanges go together, so the kept history still starts with a user message.
    while size > HISTORY_BUDGET and len(history) - dropped > 2:
        for item in history[dropped:dropped + 2]:
            content = " ".join((item.get("content") or "").split())
            lines.append(("用户：" if item.get("role") == "user" else "助手：") + content[:160])
            size -= len(item.get("content") or "")
            dropped += 1
    if lines:
        summary = "\n".join(([summary] if summary else []) + lines)
        summary = summary[-SUMMARY_LIMIT:]
    return dropped, summary


def chat(request, key):
    base = base_address(request)
    model = model_of(request)
    question = (request.get("question") or "").strip()
    if not question:
        raise ServiceError("问题为空。")
    # The list is used as sent: "dropped" counts from its start, exactly as the client removes them.
    history = request.get("history") or []
    dropped, summary = fold_history(history, request.get("summary") or "")
    system = "你是 Selvefen 360 Render 的助手，帮助用户了解 UE 工程的 360 渲染任务。请用简体中文简洁回答。"
    if request.get("project"):
        system += "\n当前工程：" + request["project"]
    if summary:
        system += "\n之前对话的摘要：\n" + summary
    messages = [{"role": "system", "content": system}]
    messages += [{"role": "assistant" if item.get("role") == "assistant" else "user",
                  "content": item.get("content") or ""} for item in history[dropped:]]
    messages.append({"role": "user", "content": question})
    if request.get("provider") == "cloud":
        reply = call(openai_url(base, "chat/completions"),
                     {"model": model, "messages": messages, "stream": False}, key, CHAT_TIMEOUT)
        choices = reply.get("choices") or [{}]
        message = choices[0].get("message") or {}
    else:
        body = {"model": model, "messages": messages, "stream": False}
        if request.get("cpu_only"):
            # num_gpu is the number of layers Ollama offloads to the GPU; 0 keeps the model on the CPU.
            body["options"] = {"num_gpu": 0}
        reply = call(base + "/api/chat", body, None, CHAT_TIMEOUT)
        message = reply.get("message") or {}
    answer = message.get("content")
    if not isinstance(answer, str):
        raise ServiceError("模型服务的回复中没有内容。")
    tools = [((call_item.get("function") or {}).get("name") or "") for call_item in message.get("tool_calls") or []
             if isinstance(call_item, dict)]
    draft = reply.get("render_draft")
    return {
        "model": reply.get("model") or model,
        "answer": answer,
        "tools": [name for name in tools if name],
        "summary": summary,
        "dropped": dropped,
        "render_draft": draft if isinstance(draft, dict) and draft.get("job_id") and draft.get("job_sha256") else None,
        "render_submitted": False,
    }


def main():
    result = {"ok": False, "model": "", "answer": "", "error": None, "http_status": 0, "tools": [],
              "summary": "", "dropped": 0, "render_draft": None, "render_submitted": False}
    key = ""
    try:
        request = json.loads(sys.stdin.buffer.read().decode("utf-8"))
        result["summary"] = request.get("summary") or ""
        key = (request.get("api_key") or "") if request.get("provider") == "cloud" else ""
        result.update(check(request, key) if request.get("mode") == "check" else chat(request, key))
        result["ok"] = True
    except ServiceError as error:
        result["error"] = str(error)
        result["http_status"] = error.status
    except (ValueError, AttributeError, TypeError) as error:
        result["error"] = "AI 请求数据无效：" + str(error)
    if key:
        # The summary goes back to the client and is sent again every turn; no field carries the key.
        for name in ("answer", "error", "summary"):
            if result[name]:
                result[name] = result[name].replace(key, MASK)
    sys.stdout.buffer.write(json.dumps(result, ensure_ascii=False).encode("utf-8"))
    sys.stdout.buffer.flush()


if __name__ == "__main__":
    main()
