#!/usr/bin/env python3
"""A stand-in AI provider for tests and tries: not a model.

It answers Anthropic's messages API (POST <base>/v1/messages) and the OpenAI-compatible
chat-completions API (POST <base>/chat/completions) with the text of the last user message, so
whoever asks decides what comes back. An unknown path, or a request with no user message, is
answered as a provider error: a non-2xx status with {"error": {"message": ...}}.

    python3 stubs/ai_provider.py [port]        (default 8765, on 127.0.0.1)
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def text_of(content):
    # Anthropic allows a list of content blocks; OpenAI a plain string.
    if isinstance(content, list):
        return "".join(b.get("text", "") for b in content if isinstance(b, dict))
    return content if isinstance(content, str) else ""


class Provider(BaseHTTPRequestHandler):
    # Connections stay open between requests, as clients that pool them expect.
    protocol_version = "HTTP/1.1"

    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def fail(self, status, message):
        self.answer(status, {"error": {"type": "invalid_request_error", "message": message}})

    def do_POST(self):
        path = self.path.split("?")[0].rstrip("/")
        anthropic, openai = path.endswith("/v1/messages"), path.endswith("/chat/completions")
        if not (anthropic or openai):
            return self.fail(404, "Unknown path " + path)
        try:
            req = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        except ValueError:
            return self.fail(400, "The body is not JSON.")
        users = [m for m in req.get("messages") or [] if isinstance(m, dict) and m.get("role") == "user"]
        if not users:
            return self.fail(400, "messages: at least one user message is required")
        reply, model = text_of(users[-1].get("content")), req.get("model", "")
        if anthropic:
            return self.answer(200, {"type": "message", "role": "assistant", "model": model,
                                     "content": [{"type": "text", "text": reply}], "stop_reason": "end_turn"})
        return self.answer(200, {"object": "chat.completion", "model": model, "choices": [
            {"index": 0, "message": {"role": "assistant", "content": reply}, "finish_reason": "stop"}]})

    def do_GET(self):
        self.fail(404, "Unknown path " + self.path)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    server = ThreadingHTTPServer(("127.0.0.1", port), Provider)
    print("AI provider stand-in on http://127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()
