#!/usr/bin/env python3
"""Stand-in for the BADASS VPN access and billing service (https://access.example/badass/api/).

It serves, over HTTPS on this machine, only the routes that AccessApi (src/AccessApi.cs) calls, with
the fields that AccessApi and AccessPanel read. Being a billing stand-in it answers unpaid: orders
stay pending, no subscription is active and provision is refused. State lives in memory.
Started by the script "start" beside it: python3 server.py CERT KEY
"""
import json
import re
import secrets
import ssl
import string
import sys
import threading
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PREFIX = "/badass/api/"
PLANS = [
    {"id": "month", "title": "1 месяц", "amount": "149.00"},
    {"id": "quarter", "title": "3 месяца", "amount": "399.00"},
    {"id": "year", "title": "1 год", "amount": "1290.00"},
]
clients = {}  # token -> client_id
orders = {}  # order_id -> {"token", "status", "request_id", ...}
lock = threading.Lock()


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def client(self):
        header = self.headers.get("Authorization", "")
        token = header[len("Bearer "):] if header.startswith("Bearer ") else ""
        return token if token in clients else None

    def body(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            data = json.loads(self.rfile.read(length) or b"{}")
        except ValueError:
            data = None
        return data if isinstance(data, dict) else None

    def route(self, method):
        route = self.path[len(PREFIX):] if self.path.startswith(PREFIX) else None
        if method == "GET" and route == "plans":
            return self.reply(200, {"payments_available": True, "mode": "test",
                                    "message": "Тестовый режим: оплата без списания.", "plans": PLANS})
        if method == "POST" and route == "clients":
            token, client_id = secrets.token_urlsafe(32), str(uuid.uuid4())
            with lock:
                clients[token] = client_id
            return self.reply(200, {"token": token, "client_id": client_id})
        order_route = method == "GET" and re.fullmatch(r"orders/([a-f0-9-]{36})", route or "")
        if (method, route) not in (("POST", "checkout"), ("GET", "subscription"), ("POST", "provision")) and not order_route:
            return self.reply(404, {"error": "Not found."})
        token = self.client()
        if token is None:
            return self.reply(401, {"error": "Unknown client."})
        if route == "subscription":
            return self.reply(200, {"active": False, "test": True, "vpn_available": False, "owner_test_access": False})
        if order_route:
            order = orders.get(order_route.group(1))
            if order is None or order["token"] != token:
                return self.reply(404, {"error": "Unknown order."})
            return self.reply(200, {"order_id": order_route.group(1), "status": order["status"]})
        if route == "provision":
            return self.reply(403, {"error": "Подписка не активна."})
        body = self.body()
        if body is None or not any(plan["id"] == body.get("plan_id") for plan in PLANS) \
                or not body.get("email") or not body.get("request_id"):
            return self.reply(400, {"error": "Invalid checkout request."})
        with lock:
            # The same request_id of the same client gives back the order made for it.
            for order_id, order in orders.items():
                if order["token"] == token and order["request_id"] == body["request_id"]:
                    break
            else:
                order_id = str(uuid.uuid4())
                order = {"token": token, "request_id": body["request_id"], "status": "pending",
                         "confirmation_token": "ct-" + "".join(secrets.choice(string.ascii_letters) for _ in range(32))}
                orders[order_id] = order
        return self.reply(200, {"order_id": order_id, "status": order["status"],
                                "confirmation_token": order["confirmation_token"]})

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", 443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(sys.argv[1], sys.argv[2])
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
