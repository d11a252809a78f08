#!/usr/bin/env python3
# Stand-in for the ad system's back end at SERVER_ADDRESS. The real back end is not rebuilt: this one checks
# each request's signature and answers the client's commands (ss, invite, err) from a data file that the
# tester writes and may change while it runs. Runs reach it through http_proxy, so requests come in proxy form.
# Usage: python3 stubs/backend.py PORT SECRET DATAFILE   (PORT 0 takes a free port; the first line names it)
import base64, hashlib, json, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs

port, secret, data_file = int(sys.argv[1]), sys.argv[2], sys.argv[3]
sys.stdout.reconfigure(line_buffering=True)
lock = threading.Lock()
last_stamp = 0
consumed = {}  # (name, type) -> count taken off by consume
invited = set()  # (fbid, fbtarget)


def sign(text):
    return hashlib.sha1((secret + text).encode()).hexdigest()


def session(values):
    global last_stamp
    for key in ("consume", "events", "sc", "providers"):
        if key in values:
            print(key + ": " + values[key])
    for item in filter(None, values.get("consume", "").split(",")):
        name, count, *kind = item.split(":")
        key = (name, int(kind[0]) if kind else 0)
        consumed[key] = consumed.get(key, 0) + int(count)
    with open(data_file) as f:
        answer = json.load(f)
    last_stamp = max(int(time.time()), last_stamp + 1)
    answer["Stamp"] = last_stamp
    if answer.pop("TestMode", False):
        answer["TestMode"] = True
    rewards = []
    for reward in answer.get("rewards", []):
        left = reward["count"] - consumed.get((reward["name"], reward.get("type", 0)), 0)
        if left > 0:
            rewards.append(dict(reward, count=left))
    answer["rewards"] = rewards
    return answer


def invite(values):
    fbid, target = values.get("fbid", ""), values.get("fbtarget", "")
    if not target:
        return {"Error": "no fbtarget"}
    if fbid == target:
        return {"Status": "self"}
    if (fbid, target) in invited:
        return {"Status": "invited"}
    invited.add((fbid, target))
    return {"Status": "ok"}


def error(values):
    print("error report: " + base64.b64decode(values.get("msg", "")).decode())
    return {}


commands = {"ss": session, "invite": invite, "err": error}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        form = {key: value[0] for key, value in parse_qs(body).items()}
        data = form.get("data", "")
        with lock:
            if form.get("s") != sign(data):
                print("wrong signature from " + self.client_address[0])
                answer = {"Error": "wrong signature"}
            else:
                text = base64.b64decode(data).decode()
                values = dict(item.split("=", 1) for item in text.split(";") if "=" in item)
                command = commands.get(values.get("cm"), lambda values: {"Error": "unknown command"})
                answer = command(values)
        text = json.dumps(answer)
        reply = (text + "&" + sign(text)).encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(reply)))
        self.end_headers()
        self.wfile.write(reply)

    def log_message(self, format, *args):
        pass


server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
print("back-end stand-in listening on 127.0.0.1:%d" % server.server_address[1])
server.serve_forever()
