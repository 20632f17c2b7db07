"""Shared by the whisper-server and llama-server stand-ins: a local HTTP server that answers
GET /health with {"status": "ok"} and one POST path with a JSON answer."""
import json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def serve(host, port, post_path, handle, banner):
    """handle(headers, body) → (code, object) for POST post_path; runs until killed."""
    class Handler(BaseHTTPRequestHandler):
        def answer(self, code, obj):
            data = json.dumps(obj, ensure_ascii=False).encode()
            self.send_response(code)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def do_GET(self):
            if self.path == "/health":
                self.answer(200, {"status": "ok"})
            else:
                self.answer(404, {"error": "not found"})

        def do_POST(self):
            if self.path != post_path:
                return self.answer(404, {"error": "not found"})
            body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
            self.answer(*handle(self.headers, body))

        def log_message(self, *a):
            pass

    server = ThreadingHTTPServer((host, port), Handler)
    print(banner.format(host=host, port=port), file=sys.stderr, flush=True)
    server.serve_forever()
