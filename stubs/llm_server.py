#!/usr/bin/env python3
# Stand-in for an LLM server (no model can run on this machine): it serves the OpenAI-style
# streaming chat completions endpoint, POST /v1/chat/completions, on 127.0.0.1. Its answer is
# computed from the request: it restates the last user question and proposes one shell command
# built from it in a ```bash fence, streamed as server-sent events a few characters at a time.
# Any other path answers 404. Start: python3 stubs/llm_server.py [port] (default 11435).
import json, shlex, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def answer_for(messages):
    question = next((m.get("content", "") for m in reversed(messages) if m.get("role") == "user"), "")
    question = " ".join(question.split())
    return (f"You asked: {question}\n\n"
            f"This command prints your question back:\n\n"
            f"```bash\necho {shlex.quote(question)}\n```\n")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def send_json(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length)
        if self.path.rstrip("/") != "/v1/chat/completions":
            self.send_json(404, {"error": {"message": f"no route for {self.path}"}})
            return
        try:
            request = json.loads(raw or b"{}")
        except ValueError:
            self.send_json(400, {"error": {"message": "request body is not JSON"}})
            return
        text = answer_for(request.get("messages", []))
        model = request.get("model", "")
        if not request.get("stream"):
            self.send_json(200, {"model": model, "choices": [{"index": 0, "message": {"role": "assistant", "content": text}}]})
            return
        self.send_response(200)
        self.send_header("Content-Type", "text/event-stream")
        self.send_header("Connection", "close")
        self.end_headers()
        for start in range(0, len(text), 8):
            chunk = {"model": model, "choices": [{"index": 0, "delta": {"content": text[start:start + 8]}}]}
            self.wfile.write(f"data: {json.dumps(chunk)}\n\n".encode())
            self.wfile.flush()
            time.sleep(0.01)
        self.wfile.write(b"data: [DONE]\n\n")
        self.wfile.flush()
        self.close_connection = True

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 11435
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
