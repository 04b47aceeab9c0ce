#!/usr/bin/env python3
# Stands in for the language-model services SoundFactory's AI post-processing talks to: Ollama
# (POST /api/chat), OpenAI-compatible (POST /v1/chat/completions), Anthropic (POST /v1/messages)
# and Gemini (POST /v1beta/models/<model>:generateContent), on 127.0.0.1:<port> (0 = any free
# port; the port is printed first). Each reply is made from the request's user text: its
# "Transcript:" line, tidied into a title-cased label, or else the text itself.
# Usage: llm_server.py PORT
import json, re, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def make_reply(user_text):
    m = re.search(r"^Transcript:\s*(.*)$", user_text, re.M)
    words = re.sub(r"[^\w' ]+", " ", m.group(1) if m else user_text).split()
    return " ".join(w.capitalize() for w in words[:8]) or "NON_SPEECH"


def user_text(path, body):
    if path.endswith(":generateContent"):
        return body["contents"][-1]["parts"][0]["text"]
    msg = [m for m in body["messages"] if m["role"] == "user"][-1]["content"]
    return msg if isinstance(msg, str) else " ".join(part.get("text", "") for part in msg)


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        path = self.path.split("?")[0]
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        try:
            text = make_reply(user_text(path, body))
        except (KeyError, IndexError, TypeError):
            return self.send_json(400, {"error": "request has no user message"})
        if path == "/api/chat":
            self.send_json(200, {"model": body.get("model"), "message": {"role": "assistant", "content": text}, "done": True})
        elif path == "/v1/chat/completions":
            self.send_json(200, {"object": "chat.completion", "model": body.get("model"),
                                 "choices": [{"index": 0, "message": {"role": "assistant", "content": text}, "finish_reason": "stop"}]})
        elif path == "/v1/messages":
            self.send_json(200, {"type": "message", "role": "assistant", "model": body.get("model"),
                                 "content": [{"type": "text", "text": text}], "stop_reason": "end_turn"})
        elif path.startswith("/v1beta/models/") and path.endswith(":generateContent"):
            self.send_json(200, {"candidates": [{"content": {"role": "model", "parts": [{"text": text}]}, "finishReason": "STOP"}]})
        else:
            self.send_json(404, {"error": "unknown path " + path})

    def send_json(self, status, obj):
        data = json.dumps(obj).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()
