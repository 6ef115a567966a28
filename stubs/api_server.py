#!/usr/bin/env python3
# Stand-in for the provider HTTP services, all on 127.0.0.1: the Anthropic Messages API
# (/v1/messages SSE, /v1/models; x-api-key + anthropic-version), OpenAI-compatible
# {base}/chat/completions (SSE + [DONE]) and {base}/models (Bearer), the ChatGPT-plan sign-in
# (/api/accounts/authorize -> 302 to the loopback redirect_uri, /api/accounts/oauth/token,
# /.well-known/openid-configuration, /jwks.json, RS256 id_token) and /v1/responses (SSE), and the
# keyless local OpenAI-compatible / Ollama endpoints (paths under /local/, or all with --open;
# /api/tags, /api/version). Usage: api_server.py PORT [--open]; PORT 0 picks one. Prints "PORT n".
# Env: AIHUB_STUB_KEYS (good keys, default sk-stub-good), AIHUB_STUB_MODELS, AIHUB_STUB_LOCAL_MODELS,
# AIHUB_STUB_TOKEN_TTL, AIHUB_STUB_DELAY (s between chunks), AIHUB_STUB_FAIL=1 (sign-in refused).
# A prompt holding STUB_STATUS=429[:text+words] makes the service fail with that status/text;
# one holding STUB_DELAY=s waits s seconds between its chunks.
import base64, hashlib, json, os, re, secrets, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlsplit

E = os.environ.get
KEYS = set(E("AIHUB_STUB_KEYS", "sk-stub-good").split(","))
MODELS = E("AIHUB_STUB_MODELS", "stub-model-a,stub-model-b").split(",")
LOCAL = E("AIHUB_STUB_LOCAL_MODELS", "llama3.2:latest").split(",")
FAIL, DELAY, TTL = E("AIHUB_STUB_FAIL") == "1", float(E("AIHUB_STUB_DELAY") or 0), int(E("AIHUB_STUB_TOKEN_TTL") or 3600)
ISS, OPEN = "https://auth.openai.com", False
CODES, TOKENS, REFRESH = {}, set(), {}

def reply(prompt, model, turn=None):
    p = " ".join(str(prompt).split())
    return f"stub reply to: {p[:500]} [model {model}" + (f", turn {turn}" if turn else "") + "]"
def chunks(t): return re.findall(r"\S+\s*", t) or [t]
def toks(t): return len(str(t).split())
def marker(t):
    m = re.search(r"STUB_STATUS=(\d{3})(?::(\S+))?", str(t))
    return (int(m[1]), (m[2] or "stub error").replace("+", " ")) if m else None
def text_of(c): return c if isinstance(c, str) else " ".join(b.get("text", "") for b in c or [] if isinstance(b, dict))

# --- RSA (pure stdlib) for the RS256 id_token ---
SMALL = [p for p in range(3, 2000, 2) if all(p % q for q in range(3, int(p ** .5) + 1, 2))]
def _prime(bits):
    while True:
        n = secrets.randbits(bits) | (3 << bits - 2) | 1
        if any(n % p == 0 for p in SMALL): continue
        d, s = n - 1, 0
        while d % 2 == 0: d, s = d // 2, s + 1
        for _ in range(20):
            x = pow(secrets.randbelow(n - 3) + 2, d, n)
            if x in (1, n - 1): continue
            for _ in range(s - 1):
                x = pow(x, 2, n)
                if x == n - 1: break
            else: break
        else: return n
_key, _lock = None, threading.Lock()
def key():
    global _key
    with _lock:
        while _key is None:
            p, q = _prime(1024), _prime(1024)
            try: _key = (p * q, pow(65537, -1, (p - 1) * (q - 1)))
            except ValueError: pass
    return _key
def b64u(b): return base64.urlsafe_b64encode(b).rstrip(b"=").decode()
def jwt(claims):
    n, d = key()
    h = b64u(json.dumps({"alg": "RS256", "typ": "JWT", "kid": "stub-1"}).encode()) + "." + b64u(json.dumps(claims).encode())
    di = bytes.fromhex("3031300d060960864801650304020105000420") + hashlib.sha256(h.encode()).digest()
    em = b"\0\1" + b"\xff" * (256 - 3 - len(di)) + b"\0" + di
    return h + "." + b64u(pow(int.from_bytes(em, "big"), d, n).to_bytes(256, "big"))

ETYPE = {400: "invalid_request_error", 401: "authentication_error", 403: "permission_error", 404: "not_found_error",
         429: "rate_limit_error", 529: "overloaded_error"}

class H(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    def log_message(self, *a): pass
    def do_GET(self): self.route()
    def do_POST(self): self.route()
    def send(self, code, data, ctype="application/json", extra=()):
        b = data if isinstance(data, bytes) else json.dumps(data).encode()
        self.send_response(code)
        for k, v in (("Content-Type", ctype), ("Content-Length", str(len(b))), *extra): self.send_header(k, v)
        self.end_headers(); self.wfile.write(b)
    def err(self, code, msg):
        self.send(code, {"type": "error", "error": {"type": ETYPE.get(code, "api_error"), "message": msg, "code": msg}})
    def sse(self, events):
        self.send_response(200)
        for k, v in (("Content-Type", "text/event-stream"), ("Cache-Control", "no-cache"), ("Connection", "close")): self.send_header(k, v)
        self.end_headers(); self.close_connection = True
        for name, data in events:
            s = (f"event: {name}\n" if name else "") + "data: " + (data if isinstance(data, str) else json.dumps(data)) + "\n\n"
            self.wfile.write(s.encode()); self.wfile.flush(); time.sleep(getattr(self, "delay", DELAY))
    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        b = b""
        while (n := int(self.rfile.readline().split(b";")[0], 16)):
            b += self.rfile.read(n); self.rfile.readline()
        while self.rfile.readline().strip(): pass
        return b

    def route(self):
        u = urlsplit(self.path); path, q = u.path, parse_qs(u.query)
        raw = self.body(); base = "http://" + (self.headers.get("Host") or "127.0.0.1")
        try: js = json.loads(raw) if raw and raw[:1] in b"{[" else {}
        except ValueError: return self.err(400, "invalid json")
        local = OPEN or path.startswith("/local/")
        if path.startswith("/local/"): path = path[6:]
        if path == "/.well-known/openid-configuration":
            return self.send(200, {"issuer": ISS, "jwks_uri": base + "/jwks.json", "token_endpoint": base + "/api/accounts/oauth/token",
                                   "authorization_endpoint": base + "/api/accounts/authorize"})
        if path == "/jwks.json":
            n = key()[0]
            return self.send(200, {"keys": [{"kty": "RSA", "kid": "stub-1", "use": "sig", "alg": "RS256", "n": b64u(n.to_bytes(256, "big")), "e": "AQAB"}]})
        if path == "/api/accounts/authorize": return self.authorize({k: v[0] for k, v in q.items()})
        if path == "/api/accounts/oauth/token": return self.token({k: v[0] for k, v in parse_qs(raw.decode()).items()})
        if path == "/api/tags": return self.send(200, {"models": [{"name": m, "model": m} for m in LOCAL]})
        if path == "/api/version": return self.send(200, {"version": "0.12.0-stub"})
        auth = self.headers.get("Authorization", "")
        k = self.headers.get("x-api-key") or (auth[7:] if auth.startswith("Bearer ") else None)
        if path == "/v1/responses": return self.plan_api(js, k)
        if not local and k not in KEYS: return self.err(401, "invalid api key")
        if path.endswith("/models") and self.command == "GET":
            return self.send(200, {"object": "list", "data": [{"id": m, "object": "model", "type": "model", "owned_by": "stub"} for m in (LOCAL if local else MODELS)]})
        if path == "/v1/messages" and self.headers.get("x-api-key"): return self.anthropic(js)
        if path.endswith("/chat/completions"): return self.openai(js)
        self.err(404, "no route " + path)

    def turn(self, js, key="messages"):
        msgs = js.get(key) or []
        if not isinstance(msgs, list): msgs = [{"role": "user", "content": str(msgs)}]
        users = [text_of(m.get("content")) for m in msgs if m.get("role") == "user"]
        model = js.get("model") or "?"
        return model, users, reply(users[-1] if users else "", model, len(users)), sum(toks(text_of(m.get("content"))) for m in msgs)

    def checked(self, js, key="messages"):
        model, users, text, n_in = self.turn(js, key)
        if not users: return self.err(400, "messages: at least one user message is required")
        if "missing" in model: return self.err(404, f"model: {model} not found")
        if (m := marker(users[-1])): return self.err(*m)
        if (m := re.search(r"STUB_DELAY=([\d.]+)", users[-1])): self.delay = float(m[1])
        return model, text, n_in

    def anthropic(self, js):
        if not self.headers.get("anthropic-version"): return self.err(400, "anthropic-version header is required")
        if not isinstance(js.get("max_tokens"), int): return self.err(400, "max_tokens: field required")
        if not (r := self.checked(js)): return
        model, text, n_in = r
        parts, stop = chunks(text), "end_turn"
        if len(parts) > js["max_tokens"]: parts, stop = parts[:js["max_tokens"]], "max_tokens"
        mid = "msg_" + secrets.token_hex(8)
        ev = [("message_start", {"type": "message_start", "message": {"id": mid, "type": "message", "role": "assistant", "model": model,
               "content": [], "stop_reason": None, "usage": {"input_tokens": n_in, "output_tokens": 1}}}),
              ("content_block_start", {"type": "content_block_start", "index": 0, "content_block": {"type": "text", "text": ""}}),
              ("ping", {"type": "ping"})]
        ev += [("content_block_delta", {"type": "content_block_delta", "index": 0, "delta": {"type": "text_delta", "text": p}}) for p in parts]
        ev += [("content_block_stop", {"type": "content_block_stop", "index": 0}),
               ("message_delta", {"type": "message_delta", "delta": {"stop_reason": stop, "stop_sequence": None}, "usage": {"output_tokens": len(parts)}}),
               ("message_stop", {"type": "message_stop"})]
        self.sse(ev)

    def openai(self, js):
        if not (r := self.checked(js)): return
        model, text, n_in = r
        parts, cid, now = chunks(text), "chatcmpl-" + secrets.token_hex(6), int(time.time())
        mx = js.get("max_tokens")
        if isinstance(mx, int) and 0 < mx < len(parts): parts = parts[:mx]
        usage = {"prompt_tokens": n_in, "completion_tokens": len(parts), "total_tokens": n_in + len(parts)}
        if not js.get("stream"):
            return self.send(200, {"id": cid, "object": "chat.completion", "created": now, "model": model, "usage": usage,
                                   "choices": [{"index": 0, "message": {"role": "assistant", "content": "".join(parts)}, "finish_reason": "stop"}]})
        def ch(delta, fin=None): return {"id": cid, "object": "chat.completion.chunk", "created": now, "model": model,
                                         "choices": [{"index": 0, "delta": delta, "finish_reason": fin}]}
        ev = [(None, ch({"role": "assistant", "content": ""}))] + [(None, ch({"content": p})) for p in parts] + [(None, ch({}, "stop"))]
        if (js.get("stream_options") or {}).get("include_usage"):
            ev.append((None, {"id": cid, "object": "chat.completion.chunk", "created": now, "model": model, "choices": [], "usage": usage}))
        self.sse(ev + [(None, "[DONE]")])

    def plan_api(self, js, k):
        if k not in TOKENS and k not in KEYS: return self.err(401, "invalid or expired access token")
        if not (r := self.checked(js, "input")): return
        model, text, n_in = r
        rid = "resp_" + secrets.token_hex(8)
        ev = [("response.created", {"type": "response.created", "response": {"id": rid, "model": model, "status": "in_progress"}})]
        ev += [("response.output_text.delta", {"type": "response.output_text.delta", "item_id": "msg_1", "output_index": 0, "delta": p}) for p in chunks(text)]
        ev += [("response.output_text.done", {"type": "response.output_text.done", "item_id": "msg_1", "text": text}),
               ("response.completed", {"type": "response.completed", "response": {"id": rid, "model": model, "status": "completed",
                "usage": {"input_tokens": n_in, "output_tokens": toks(text), "total_tokens": n_in + toks(text)}}})]
        self.sse(ev)

    def authorize(self, q):
        ru = q.get("redirect_uri", "")
        if not ru.startswith("http://127.0.0.1:") or q.get("response_type") != "code" or q.get("code_challenge_method") != "S256" or not q.get("code_challenge"):
            return self.err(400, "invalid_request")
        cid = q.get("client_id") or ""
        if cid == "dynamic_agent_client": cid = "stub-client-" + secrets.token_hex(4)
        if FAIL: params = {"error": "access_denied", "state": q.get("state", "")}
        else:
            code = secrets.token_urlsafe(16)
            CODES[code] = (cid, q.get("nonce"), q["code_challenge"], ru, q.get("scope", ""))
            params = {"code": code, "state": q.get("state", ""), "client_id": cid}
        self.send(302, b"", "text/plain", [("Location", ru + "?" + urlencode(params))])

    def token(self, f):
        bad = {"error": "invalid_grant", "error_description": "code or refresh token not valid"}
        if f.get("grant_type") == "authorization_code":
            c = CODES.pop(f.get("code", ""), None)
            if not c or c[0] != f.get("client_id") or c[3] != f.get("redirect_uri") or \
                    b64u(hashlib.sha256(f.get("code_verifier", "").encode()).digest()) != c[2]: return self.send(400, bad)
            cid, nonce, scope = c[0], c[1], c[4]
        elif f.get("grant_type") == "refresh_token":
            cid, nonce = REFRESH.pop(f.get("refresh_token", ""), None), None
            if not cid or cid != f.get("client_id"): return self.send(400, bad)
            scope = "openid profile email offline_access resource.invoke chatgpt.tokens.use.direct"
        else: return self.send(400, {"error": "unsupported_grant_type"})
        at, rt, now = "stub-at-" + secrets.token_hex(12), "stub-rt-" + secrets.token_hex(12), int(time.time())
        TOKENS.add(at); REFRESH[rt] = cid
        claims = {"iss": ISS, "aud": cid, "sub": "stub-user-" + hashlib.sha256(cid.encode()).hexdigest()[:8],
                  "email": "stub@example.invalid", "iat": now, "exp": now + TTL, **({"nonce": nonce} if nonce else {})}
        self.send(200, {"access_token": at, "refresh_token": rt, "id_token": jwt(claims), "expires_in": TTL, "scope": scope, "token_type": "Bearer"})

def serve(port, open_=False):
    global OPEN
    OPEN = open_
    s = ThreadingHTTPServer(("127.0.0.1", port), H); s.daemon_threads = True
    print("PORT", s.server_address[1], flush=True)
    s.serve_forever()

if __name__ == "__main__":
    serve(int(sys.argv[1]) if len(sys.argv) > 1 else 0, "--open" in sys.argv)
