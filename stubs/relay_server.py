# Stand-in for the "New API" relay server (One-API fork) and the GitHub-style update API, for local tests only.
# Keeps users, sessions, e-mail codes, API tokens, usage logs and top-up orders in memory (all lost on restart).
# E-mail verification codes are printed to stdout ("VERIFICATION CODE <email> <code>") instead of being mailed.
# Top-up orders are created and shown on a fake checkout page, but payments never complete (orders stay UNPAID).
# Also stands in for the Store link service (store.rg-adguard.net /api/GetFiles): package files made from stubs/.
import argparse, hashlib, html, io, json, math, os, re, secrets, string, threading, time, zipfile
from http.cookies import SimpleCookie
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs, parse_qsl

# Tokens are counted as whitespace-separated pieces (at least 1 per side).
#   prompt_tokens = pieces(instructions + input text); completion_tokens = pieces(echoed input text)
# Charging rule for /v1/responses (New API style ratios, fixed):
#   quota = ceil((prompt_tokens + completion_tokens * COMPLETION_RATIO) * MODEL_RATIO * GROUP_RATIO)
MODEL_RATIO, COMPLETION_RATIO, GROUP_RATIO = 1.25, 4, 10
CODE_TTL, SESSION_TTL = 600, 7 * 86400
# Epay sign = md5("k1=v1&k2=v2..." over sorted non-empty params except sign/sign_type, followed by EPAY_KEY)
EPAY_PID, EPAY_KEY = "1001", "stand-in-epay-key"
PAY_METHODS = [{"name": "支付宝", "type": "alipay", "color": "rgba(0,119,255,1)", "min_topup": "1"},
               {"name": "微信", "type": "wxpay", "color": "rgba(0,176,80,1)", "min_topup": "1"}]
AMOUNT_OPTIONS, DISCOUNT, MIN_TOPUP = [10, 20, 50, 100], {"50": 0.95, "100": 0.9}, 1
KEY_ALPHABET = string.ascii_letters + string.digits
EMAIL_RE = re.compile(r"^[^@\s]+@[^@\s]+\.[^@\s]+$")
TOKEN_FIELDS = {"name": str, "group": str, "expired_time": int, "remain_quota": int, "unlimited_quota": bool,
                "model_limits_enabled": bool, "model_limits": str, "allow_ips": str, "cross_group_retry": bool}
LOCK = threading.Lock()
S = {"users": {}, "codes": {}, "sessions": {}, "access": {}, "tokens": {}, "logs": [], "orders": {},
     "next_user": 1, "next_token": 1, "next_log": 1}
OPT = None
# Store products: id -> package folder; each is offered one major version above its folder's manifest, per arch,
# with a framework dependency made here (name, version, publisher) of a family the offline installer recognises.
STORE_PRODUCTS = {"9PLM9XGG6VKS": os.path.join(os.path.dirname(os.path.abspath(__file__)), "codex-desktop")}
STORE_ARCHES = ("x64", "arm64")
STORE_DEPENDENCY = ("Microsoft.Services.Store.Engagement", "10.0.23012.0",
                    "CN=Microsoft Corporation, O=Microsoft Corporation, L=Redmond, S=Washington, C=US")

def now():
    return int(time.time())

def count_tokens(text):
    return max(1, len((text or "").split()))

def money(amount):  # CNY to pay for `amount` units: amount * price * discount (discount only on exact keys)
    return amount * OPT.price * DISCOUNT.get(str(amount), 1.0)

def epay_sign(params):
    items = sorted((k, str(v)) for k, v in params.items() if k not in ("sign", "sign_type") and str(v) != "")
    return hashlib.md5(("&".join(k + "=" + v for k, v in items) + EPAY_KEY).encode()).hexdigest()

def add_user(username, password, email=""):
    uid = S["next_user"]; S["next_user"] += 1
    S["users"][uid] = {"id": uid, "username": username, "password": password, "display_name": username, "email": email,
                       "quota": OPT.quota, "used_quota": 0, "request_count": 0, "group": "default",
                       "aff_code": secrets.token_hex(2).upper()}
    add_log(uid, 4, "新用户注册赠送 %d 额度" % OPT.quota)

def add_log(uid, typ, content, **extra):
    log = {"id": S["next_log"], "user_id": uid, "created_at": now(), "type": typ, "content": content,
           "username": S["users"][uid]["username"], "token_name": "", "token_id": 0, "model_name": "", "quota": 0,
           "prompt_tokens": 0, "completion_tokens": 0, "use_time": 0, "is_stream": False, "group": ""}
    log.update(extra); S["next_log"] += 1; S["logs"].append(log)

def public_token(t):
    return dict({k: v for k, v in t.items() if k != "user_id"}, key=t["key"][:4] + "**********" + t["key"][-4:])

def input_text(body):
    src, parts = body.get("input"), []
    if isinstance(src, str):
        return src
    for item in src if isinstance(src, list) else []:
        content = item.get("content") if isinstance(item, dict) else item
        if isinstance(content, str):
            parts.append(content)
        elif isinstance(content, list):
            parts += [c["text"] for c in content if isinstance(c, dict) and isinstance(c.get("text"), str)]
    return "\n".join(p for p in parts if p)

def publisher_id(publisher):  # as Windows: Crockford base32 of the first 8 bytes of SHA-256(UTF-16LE), 13 chars
    bits = "".join(format(b, "08b") for b in hashlib.sha256(publisher.encode("utf-16-le")).digest()[:8]) + "0"
    return "".join("0123456789abcdefghjkmnpqrstvwxyz"[int(bits[i:i + 5], 2)] for i in range(0, 65, 5))

def set_attr(tag, name, value):
    return re.sub(r'\b%s="[^"]*"' % name, '%s="%s"' % (name, html.escape(value)), tag)

def store_files(product):  # {file name: [(path in package, bytes, mode)]} offered for a product id
    folder = STORE_PRODUCTS.get(product.strip().upper())
    if not folder:
        return {}
    with open(os.path.join(folder, "AppxManifest.xml"), encoding="utf-8") as f:
        manifest = f.read()
    identity = re.search(r"<Identity\b[^>]*>", manifest).group(0)
    name, publisher, version = (html.unescape(re.search(r'\b%s="([^"]*)"' % k, identity).group(1))
                                for k in ("Name", "Publisher", "Version"))
    version = ".".join([str(int(version.split(".")[0]) + 1)] + version.split(".")[1:])
    app = []
    for d, _, names in os.walk(folder):
        for n in names:
            if n != "AppxManifest.xml" and not n.endswith(".c"):
                with open(os.path.join(d, n), "rb") as f:
                    rel = os.path.relpath(os.path.join(d, n), folder).replace(os.sep, "/")
                    app.append((rel, f.read(), os.stat(os.path.join(d, n)).st_mode & 0o777))
    app += [("app/Codex.exe", data, mode) for rel, data, mode in app if rel == "app/ChatGPT.exe"]
    dep_name, dep_version, dep_publisher = STORE_DEPENDENCY
    files = {}
    for arch in STORE_ARCHES:
        tag = set_attr(set_attr(identity, "Version", version), "ProcessorArchitecture", arch)
        files["%s_%s_%s__%s.msix" % (name, version, arch, publisher_id(publisher))] = \
            [("AppxManifest.xml", manifest.replace(identity, tag).encode(), 0o644)] + app
        files["%s_%s_%s__%s.appx" % (dep_name, dep_version, arch, publisher_id(dep_publisher))] = \
            [("AppxManifest.xml", ('<Package xmlns="http://schemas.microsoft.com/appx/manifest/foundation/windows10">'
              '<Identity Name="%s" Publisher="%s" Version="%s" ProcessorArchitecture="%s"/></Package>'
              % (dep_name, html.escape(dep_publisher), dep_version, arch)).encode(), 0o644)]
    return files

def zip_package(entries):  # the same bytes for every request, so HEAD and GET agree on the length
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
        for rel, data, mode in entries:
            info = zipfile.ZipInfo(rel, date_time=(2026, 1, 1, 0, 0, 0))
            info.create_system, info.external_attr, info.compress_type = 3, (0o100000 | mode) << 16, zipfile.ZIP_DEFLATED
            z.writestr(info, data)
    return buf.getvalue()

class Handler(BaseHTTPRequestHandler):
    server_version = "NewAPIStandIn/1.0"

    def log_message(self, *args): pass  # quiet: stdout carries only the listening line and the codes

    # ---- plumbing ----
    def send(self, code, obj, headers=()):
        raw = obj.encode() if isinstance(obj, str) else json.dumps(obj, ensure_ascii=False).encode()
        self.send_response(code)
        self.send_header("Content-Type", ("text/html" if isinstance(obj, str) else "application/json") + "; charset=utf-8")
        self.send_header("Content-Length", str(len(raw)))
        for k, v in headers: self.send_header(k, v)
        self.end_headers()
        self.wfile.write(raw)

    def ok(self, data=None, headers=()):
        self.send(200, {"success": True, "message": "", "data": data}, headers)

    def fail(self, message, code=200):
        self.send(code, {"success": False, "message": message})

    def body_raw(self):
        n = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(n) if n > 0 else b""

    def body_json(self):  # empty body -> {}; anything but a JSON object -> ValueError (answered with 400)
        raw = self.body_raw()
        val = json.loads(raw.decode("utf-8")) if raw.strip() else {}
        if not isinstance(val, dict):
            raise ValueError("body must be a JSON object")
        return val

    def bearer(self):
        h = self.headers.get("Authorization") or ""
        return h[7:].strip() if h.lower().startswith("bearer ") else ""

    def auth_user(self):  # live access token whose session is live and whose user id == New-Api-User
        a = S["access"].get(self.bearer())
        sess = S["sessions"].get(a["sid"]) if a else None
        if not sess or a["exp"] <= now() or sess["exp"] <= now():
            return None
        return S["users"].get(a["uid"]) if str(a["uid"]) == (self.headers.get("New-Api-User") or "").strip() else None

    def new_access(self, sid, uid):  # earlier access tokens of the session stay valid until they expire
        tok, exp = secrets.token_urlsafe(24), now() + OPT.access_ttl
        S["access"][tok] = {"sid": sid, "uid": uid, "exp": exp}
        return tok, exp

    # ---- dispatch ----
    def do_GET(self): self.route("GET")
    def do_POST(self): self.route("POST")
    def do_PUT(self): self.route("PUT")
    def do_HEAD(self): self.route("HEAD")

    def route(self, method):
        u = urlsplit(self.path)
        path, q = u.path.rstrip("/") or "/", {k: v[-1] for k, v in parse_qs(u.query).items()}
        try:
            with LOCK:
                self.dispatch(method, path, q)
        except (BrokenPipeError, ConnectionResetError):
            pass
        except (ValueError, TypeError) as e:
            if path.startswith("/v1/"):
                self.send(400, {"error": {"message": "invalid request: %s" % e, "type": "invalid_request_error"}})
            else:
                self.fail("无效的参数: %s" % e, 400)
        except Exception as e:  # keep the request answered even on a stand-in bug
            self.fail("internal error: %r" % e, 500)

    def dispatch(self, m, path, q):
        if m == "GET" and (path == "/release/latest" or re.fullmatch(r"/repos/[^/]+/[^/]+/releases/latest", path)):
            return self.send(200, {"tag_name": OPT.release_tag, "name": "CodexLink " + OPT.release_tag,
                                   "body": "stand-in release notes", "draft": False, "prerelease": False,
                                   "html_url": "http://%s:%d/release" % (OPT.host, OPT.port), "assets": []})
        if m == "GET" and path == "/api/verification":
            return self.verification(q.get("email", "").strip())
        public_posts = {"/api/user/register": self.register, "/api/user/login": self.login, "/v1/responses": self.relay}
        if m == "POST" and path in public_posts:
            return public_posts[path](self.body_json())
        if m == "POST" and path == "/api/user/auth/refresh":
            return self.refresh()
        if m in ("GET", "POST") and path == "/pay/submit.php":
            return self.checkout(q, m)
        if m == "POST" and path == "/api/GetFiles":
            return self.store_page(dict(parse_qsl(self.body_raw().decode("utf-8"))).get("url", ""))
        ms = re.fullmatch(r"/store/([^/]+)/([^/]+)", path)
        if m in ("GET", "HEAD") and ms:
            return self.store_file(ms.group(1), ms.group(2), m == "HEAD")
        if not path.startswith("/api/"):
            return self.fail("not found", 404)
        user = self.auth_user()
        if user is None:
            return self.fail("未登录或登录已过期", 401)
        uid = user["id"]
        if m == "GET" and path == "/api/user/self":
            keys = ("id", "username", "display_name", "email", "quota", "used_quota", "request_count", "group", "aff_code")
            return self.ok(dict({k: user[k] for k in keys}, role=1, status=1))
        if m == "GET" and path == "/api/token":
            mine = sorted((t for t in S["tokens"].values() if t["user_id"] == uid), key=lambda t: -t["id"])
            return self.ok(self.page(q, [public_token(t) for t in mine]))
        if m in ("POST", "PUT") and path == "/api/token":
            return self.save_token(uid, self.body_json(), m == "POST")
        if m == "POST" and path == "/api/token/batch/keys":
            ids = self.body_json().get("ids")
            if not isinstance(ids, list) or not ids:
                return self.fail("无效的参数: ids")
            mine = [S["tokens"].get(int(i)) for i in ids]
            return self.ok({"keys": {str(t["id"]): t["key"] for t in mine if t and t["user_id"] == uid}})
        mt = re.fullmatch(r"/api/token/(\d+)/key", path)
        if m == "POST" and mt:
            t = S["tokens"].get(int(mt.group(1)))
            return self.ok({"key": t["key"]}) if t and t["user_id"] == uid else self.fail("令牌不存在")
        if m == "GET" and path == "/api/log/self":
            typ, st, et = int(q.get("type") or 0), int(q.get("start_timestamp") or 0), int(q.get("end_timestamp") or 0)
            rows = [l for l in reversed(S["logs"]) if l["user_id"] == uid and (typ == 0 or l["type"] == typ)
                    and (st == 0 or l["created_at"] >= st) and (et == 0 or l["created_at"] <= et)]
            return self.ok(self.page(q, rows))
        if m == "GET" and path == "/api/user/topup/info":
            return self.ok({"enable_online_topup": True, "enable_stripe_topup": False, "min_topup": MIN_TOPUP,
                            "price": OPT.price, "amount_options": AMOUNT_OPTIONS, "discount": DISCOUNT,
                            "pay_methods": PAY_METHODS})
        if m == "POST" and path == "/api/user/amount":
            amount, err = self.topup_amount(self.body_json())
            return self.send(200, {"message": "error", "data": err} if err else
                             {"message": "success", "data": "%.2f" % money(amount)})
        if m == "POST" and path == "/api/user/pay":
            return self.pay(uid, self.body_json())
        return self.fail("not found", 404)

    def page(self, q, rows):
        p, size = max(1, int(q.get("p") or 1)), min(100, max(1, int(q.get("page_size") or 10)))
        return {"page": p, "page_size": size, "total": len(rows), "items": rows[(p - 1) * size: p * size]}

    # ---- accounts ----
    def verification(self, email):
        if not EMAIL_RE.match(email):
            return self.fail("无效的参数")
        if any(u["email"].lower() == email.lower() for u in S["users"].values()):
            return self.fail("邮箱地址已被占用")
        code = "%06d" % secrets.randbelow(1000000)
        S["codes"][email.lower()] = {"code": code, "exp": now() + CODE_TTL}
        print("VERIFICATION CODE %s %s" % (email, code), flush=True)
        self.ok(None)

    def register(self, b):
        username, password = str(b.get("username") or "").strip(), str(b.get("password") or "")
        email, code = str(b.get("email") or "").strip(), str(b.get("verification_code") or "").strip()
        entry = S["codes"].get(email.lower())
        for bad, message in ((not username or len(username) > 20, "用户名长度需为 1-20 位"),
                             (not 8 <= len(password) <= 20, "密码长度需为 8-20 位"),
                             (not EMAIL_RE.match(email), "无效的邮箱地址"),
                             (any(u["username"] == username for u in S["users"].values()), "用户名已存在，或已注销"),
                             (not entry or entry["exp"] <= now() or entry["code"] != code, "验证码错误或已过期")):
            if bad:
                return self.fail(message)
        del S["codes"][email.lower()]
        add_user(username, password, email)
        self.ok(None)

    def login(self, b):
        name, password = str(b.get("username") or "").strip(), str(b.get("password") or "")
        if not name or not password:
            return self.fail("无效的参数")
        user = next((u for u in S["users"].values() if name in (u["username"], u["email"]) and u["password"] == password), None)
        if not user:
            return self.fail("用户名或密码错误，或用户已被封禁")
        sid = secrets.token_hex(16)
        S["sessions"][sid] = {"uid": user["id"], "exp": now() + SESSION_TTL}
        tok, exp = self.new_access(sid, user["id"])
        self.ok({"id": user["id"], "username": user["username"], "display_name": user["display_name"], "role": 1,
                 "status": 1, "group": user["group"], "access_token": tok, "access_expires_at": exp,
                 "session": {"sid": sid}}, headers=[("Set-Cookie", "session=%s; Path=/; HttpOnly" % sid)])

    def refresh(self):
        jar = SimpleCookie(self.headers.get("Cookie") or "")
        sid = (self.headers.get("X-Auth-Session") or "").strip() or (jar["session"].value if "session" in jar else "")
        sess = S["sessions"].get(sid)
        if not sess or sess["exp"] <= now():
            return self.fail("登录会话已过期，请重新登录", 401)
        tok, exp = self.new_access(sid, sess["uid"])
        self.ok({"access_token": tok, "access_expires_at": exp, "session": {"sid": sid}, "user": {"id": sess["uid"]}},
                headers=[("Set-Cookie", "session=%s; Path=/; HttpOnly" % sid)])

    # ---- tokens ----
    def save_token(self, uid, b, create):
        fields = {k: (b[k] in (True, 1, "true", "1") if typ is bool else typ(b[k]))
                  for k, typ in TOKEN_FIELDS.items() if b.get(k) is not None}
        if len(fields.get("name", "")) > 50:
            return self.fail("令牌名称过长")
        if fields.get("remain_quota", 0) < 0:
            return self.fail("额度值不能为负数")
        if create:
            tid = S["next_token"]; S["next_token"] += 1
            t = S["tokens"][tid] = {
                "id": tid, "user_id": uid, "name": "", "key": "".join(secrets.choice(KEY_ALPHABET) for _ in range(48)),
                "status": 1, "group": "", "unlimited_quota": False, "remain_quota": 0, "used_quota": 0,
                "expired_time": -1, "model_limits_enabled": False, "model_limits": "", "allow_ips": "",
                "cross_group_retry": False, "created_time": now(), "accessed_time": now()}
        else:
            t = S["tokens"].get(int(b.get("id") or 0))
            if not t or t["user_id"] != uid:
                return self.fail("令牌不存在")
            if b.get("status") in (1, 2):
                t["status"] = b["status"]
        t.update(fields)
        self.ok(public_token(t))

    # ---- relay ----
    def relay(self, b):
        def err(code, msg, typ="invalid_request_error"):
            self.send(code, {"error": {"message": msg, "type": typ, "param": None, "code": None}})
        key = self.bearer()
        key = key[3:] if key.startswith("sk-") else key
        t = next((t for t in S["tokens"].values() if key and t["key"] == key), None)
        if t is None:
            return err(401, "无效的令牌")
        model, user, ips = b.get("model"), S["users"][t["user_id"]], t["allow_ips"].replace(",", " ").split()
        bad_req, no_quota = "invalid_request_error", "insufficient_user_quota"
        for failed, code, msg, typ in (
                (t["status"] != 1, 401, "该令牌状态不可用", bad_req),
                (t["expired_time"] != -1 and t["expired_time"] <= now(), 401, "该令牌已过期", bad_req),
                (ips and self.client_address[0] not in ips, 403, "您的 IP 不在令牌允许访问的列表中", bad_req),
                (not isinstance(model, str) or not model, 400, "model is required", bad_req),
                (t["model_limits_enabled"] and model not in [x.strip() for x in t["model_limits"].split(",")],
                 403, "该令牌无权访问模型 %s" % model, bad_req),
                (user["quota"] <= 0, 403, "用户额度不足", no_quota),
                (not t["unlimited_quota"] and t["remain_quota"] <= 0, 403, "该令牌额度已用尽", no_quota)):
            if failed:
                return err(code, msg, typ)
        started, stream, text = time.time(), bool(b.get("stream")), input_text(b)
        instructions = b.get("instructions") if isinstance(b.get("instructions"), str) else ""
        pt, ct = count_tokens(instructions + " " + text), count_tokens(text)
        quota = math.ceil((pt + ct * COMPLETION_RATIO) * MODEL_RATIO * GROUP_RATIO)
        user["quota"] -= quota; user["used_quota"] += quota; user["request_count"] += 1
        t["used_quota"] += quota; t["accessed_time"] = now()
        if not t["unlimited_quota"]:
            t["remain_quota"] -= quota
        add_log(user["id"], 2, "模型倍率 %.2f，补全倍率 %.2f，分组倍率 %.2f" % (MODEL_RATIO, COMPLETION_RATIO, GROUP_RATIO),
                token_name=t["name"], token_id=t["id"], model_name=model, quota=quota, prompt_tokens=pt,
                completion_tokens=ct, use_time=int(time.time() - started), is_stream=stream, group=t["group"])
        rid, mid = "resp_" + secrets.token_hex(12), "msg_" + secrets.token_hex(12)
        item = {"type": "message", "id": mid, "status": "completed", "role": "assistant",
                "content": [{"type": "output_text", "text": text, "annotations": []}]}
        resp = {"id": rid, "object": "response", "created_at": now(), "status": "completed", "model": model,
                "output": [item], "usage": {"input_tokens": pt, "output_tokens": ct, "total_tokens": pt + ct}}
        if not stream:
            return self.send(200, resp)
        where = {"item_id": mid, "output_index": 0, "content_index": 0}
        events = [("response.created", {"response": dict(resp, status="in_progress", output=[], usage=None)}),
                  ("response.output_item.added", {"output_index": 0, "item": dict(item, status="in_progress", content=[])}),
                  ("response.output_text.delta", dict(where, delta=text)),
                  ("response.output_text.done", dict(where, text=text)),
                  ("response.output_item.done", {"output_index": 0, "item": item}),
                  ("response.completed", {"response": resp})]
        self.send_response(200)
        for k, v in (("Content-Type", "text/event-stream; charset=utf-8"), ("Cache-Control", "no-cache"), ("Connection", "close")):
            self.send_header(k, v)
        self.end_headers()
        for seq, (name, data) in enumerate(events):
            payload = json.dumps(dict({"type": name, "sequence_number": seq}, **data), ensure_ascii=False)
            self.wfile.write(("event: %s\ndata: %s\n\n" % (name, payload)).encode())
        self.wfile.flush()
        self.close_connection = True

    # ---- top-up (never paid) ----
    def topup_amount(self, b):  # amount must be an integer >= MIN_TOPUP (int, integral float or digit string)
        amount = b.get("amount")
        if isinstance(amount, str) and amount.strip().isdigit() or isinstance(amount, float) and amount.is_integer():
            amount = int(amount)
        if not isinstance(amount, int) or isinstance(amount, bool) or amount < MIN_TOPUP:
            return None, "充值数量不能小于 %d" % MIN_TOPUP
        return amount, None

    def pay(self, uid, b):
        amount, err = self.topup_amount(b)
        method = str(b.get("payment_method") or "")
        err = err or ("支付方式不存在" if method not in [p["type"] for p in PAY_METHODS] else
                      "充值金额过低" if money(amount) < 0.01 else None)
        if err:
            return self.send(200, {"message": "error", "data": err})
        base, trade = "http://%s:%d" % (OPT.host, OPT.port), "USR%dNO%s%d" % (uid, secrets.token_hex(2).upper(), now())
        params = {"pid": EPAY_PID, "type": method, "out_trade_no": trade, "notify_url": base + "/api/user/epay/notify",
                  "return_url": base + "/console/log", "name": "TUC%d" % amount, "money": "%.2f" % money(amount)}
        params["sign"], params["sign_type"] = epay_sign(params), "MD5"
        S["orders"][trade] = {"out_trade_no": trade, "user_id": uid, "amount": amount, "money": params["money"],
                              "payment_method": method, "status": "UNPAID", "created_at": now(), "params": params}
        self.send(200, {"message": "success", "data": params, "url": base + "/pay/submit.php"})

    def checkout(self, q, m):  # fields from the query and/or a form body; a sign, if sent, must match
        if m == "POST" and "form" in (self.headers.get("Content-Type") or ""):
            q = dict(q, **dict(parse_qsl(self.body_raw().decode("utf-8"))))
        o = S["orders"].get(q.get("out_trade_no", ""))
        if not o:
            return self.send(404, "<!doctype html><meta charset=utf-8><h1>订单不存在</h1>")
        if q.get("sign") and q["sign"] != epay_sign({k: v for k, v in q.items() if k in o["params"]}):
            return self.send(400, "<!doctype html><meta charset=utf-8><h1>签名错误</h1>")
        e = html.escape
        self.send(200, "<!doctype html><html><head><meta charset=utf-8><title>收银台</title></head><body>"
                  "<h1>收银台 (stand-in)</h1><p>订单号: %s</p><p>商品: TUC%d</p><p>支付方式: %s</p><p>金额: ¥%s</p>"
                  "<p>状态: 未支付 (stand-in: payments never complete)</p></body></html>"
                  % (e(o["out_trade_no"]), o["amount"], e(o["payment_method"]), e(o["money"])))

    # ---- Store link service ----
    def store_page(self, product):
        rows = "".join('<tr><td><a href="http://%s:%d/store/%s/%s" rel="noreferrer">%s</a></td></tr>'
                       % (OPT.host, OPT.port, html.escape(product.strip().upper()), html.escape(n), html.escape(n))
                       for n in sorted(store_files(product)))
        self.send(200, "<!doctype html><html><body><table>%s</table>%s</body></html>"
                  % (rows, "" if rows else "<p>The links were not found</p>"))

    def store_file(self, product, name, head):
        entries = store_files(product).get(name)
        if entries is None:
            return self.send(404, "<!doctype html><p>not found</p>")
        raw = zip_package(entries)
        self.send_response(200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        if not head:
            self.wfile.write(raw)

def main():
    global OPT
    ap = argparse.ArgumentParser(description="Stand-in New API relay + update API (in-memory).")
    ap.add_argument("--host", default="127.0.0.1", help="loopback address to bind, e.g. 127.0.0.2")
    ap.add_argument("--port", type=int, default=18080)
    ap.add_argument("--release-tag", default="v1.7")
    ap.add_argument("--quota", type=int, default=2500000, help="initial quota of every new user")
    ap.add_argument("--price", type=float, default=7.3, help="CNY per top-up unit")
    ap.add_argument("--access-ttl", type=int, default=3600, help="access token lifetime in seconds")
    ap.add_argument("--user", action="append", default=[], metavar="NAME:PASSWORD", help="pre-create a user")
    OPT = ap.parse_args()
    for spec in OPT.user:
        name, sep, pw = spec.partition(":")
        if not sep or not name:
            ap.error("--user expects NAME:PASSWORD")
        add_user(name, pw)
    srv = ThreadingHTTPServer((OPT.host, OPT.port), Handler)
    OPT.port = srv.server_address[1]
    print("listening on %s:%d" % (OPT.host, OPT.port), flush=True)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        srv.server_close()

if __name__ == "__main__":
    main()
