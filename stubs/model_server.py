#!/usr/bin/env python3
"""Stand-in for an OpenAI-compatible model server (the LLM endpoint set in the welcome wizard's
"LLM 配置" step), for trying the chat without a real model.

Serves POST /v1/chat/completions, streamed (server-sent events) as the chat asks, on 127.0.0.1.
The reply is computed from the request: it repeats the last user message with a prefix, and the
stream sends reasoning text first as delta.reasoning_content, as reasoning models do.
Any API key is accepted. Usage: python3 stubs/model_server.py [PORT]   (default 5091)
"""
import json
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

MODEL = "stand-in-echo"


def reply_for(request):
    messages = request.get("messages") or []
    user = [m for m in messages if m.get("role") == "user"]
    last = user[-1].get("content", "") if user else ""
    if isinstance(last, list):  # content given as parts
        last = "".join(p.get("text", "") for p in last if isinstance(p, dict))
    reasoning = f"收到第 {len(user)} 条用户消息，上下文共 {len(messages)} 条，准备复述它。"
    return reasoning, f"你说的是：{last}"


def pieces(text, size=4):
    return [text[i:i + size] for i in range(0, len(text), size)] or [""]


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def send_json(self, status, body):
        data = json.dumps(body, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        if self.path.rstrip("/") != "/v1/chat/completions":
            self.send_json(404, {"error": {"message": "not found"}})
            return
        request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        reasoning, content = reply_for(request)
        model = request.get("model") or MODEL
        created = int(time.time())
        self.send_response(200)
        self.send_header("Content-Type", "text/event-stream")
        self.send_header("Cache-Control", "no-cache")
        self.send_header("Connection", "close")
        self.end_headers()
        deltas = [{"role": "assistant", "content": ""}]
        deltas += [{"reasoning_content": p} for p in pieces(reasoning)]
        deltas += [{"content": p} for p in pieces(content)]
        try:
            for i, delta in enumerate(deltas):
                chunk = {"id": "chatcmpl-standin", "object": "chat.completion.chunk", "created": created,
                         "model": model, "choices": [{"index": 0, "delta": delta,
                                                      "finish_reason": "stop" if i == len(deltas) - 1 else None}]}
                self.wfile.write(f"data: {json.dumps(chunk, ensure_ascii=False)}\n\n".encode())
                self.wfile.flush()
                time.sleep(0.05)
            self.wfile.write(b"data: [DONE]\n\n")
            self.wfile.flush()
        except (BrokenPipeError, ConnectionResetError):
            pass  # the client interrupted the reply
        self.close_connection = True


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 5091
    print(f"stand-in model server on http://127.0.0.1:{port}/v1", flush=True)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
