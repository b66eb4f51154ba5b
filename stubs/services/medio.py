"""MyMedio stand-in: the token server the connector asks at nordebex.hu (sms.php?func=getToken)
and the MyMedio API at app.kvery.io (doctors' calendars, bookings, health check). MyMedio takes a
request only with a Bearer token the token server issued and that has not expired; calendars and
bookings are kept in the store, keyed by the institution's and the doctor's MyMedio ids."""
import json
import re
import uuid
from datetime import datetime, timedelta

import soap

store = soap.Store("medio", {"tokens": {}, "calendars": {}, "reservations": {}, "health": {"checks": 0}})
TOKEN_LIFE = timedelta(hours=1)
CT = "application/json; charset=utf-8"
HHMM = re.compile(r"^([01]\d|2[0-3]):[0-5]\d$")
STAMP = "%Y-%m-%d %H:%M:%S"


def answer(status, **fields):
    return status, CT, json.dumps(dict({"status": "OK" if status < 400 else "ERROR"}, **fields), ensure_ascii=False)


def token(req):
    """sms.php?func=getToken&userName=..: a new token for the user, as plain text."""
    if req.query.get("func") != "getToken":
        return 400, "text/plain; charset=utf-8", "Ismeretlen func"
    user = req.query.get("userName", "").strip()
    if user == "":
        return 400, "text/plain; charset=utf-8", "Hiányzó felhasználónév"
    tok = uuid.uuid4().hex
    with store.lock:
        store.data["tokens"][tok] = {"user": user, "expires": (datetime.now() + TOKEN_LIFE).strftime(STAMP)}
        store.save()
    return 200, "text/plain; charset=utf-8", tok


def bearer(req):
    """The token of the request's one Authorization credential, which must be a Bearer one."""
    values = [p.strip() for v in req.headers.get_all("Authorization") or [] for p in v.split(",")]
    return values[0][7:].strip() if len(values) == 1 and values[0].startswith("Bearer ") else ""


def authorized(req):
    t = store.data["tokens"].get(bearer(req))
    return t is not None and datetime.strptime(t["expires"], STAMP) > datetime.now()


def api(req):
    """/query/api/<api id>/calendars/<institution>/<doctor>, /reservations/<institution>, /health."""
    parts = [p for p in req.path.split("/") if p][3:]
    if not authorized(req):
        return answer(401, message="Érvénytelen vagy lejárt token")
    if parts == ["health"] and req.method == "GET":
        with store.lock:
            store.data["health"] = {"checks": store.data["health"]["checks"] + 1, "last": datetime.now().strftime(STAMP)}
            store.save()
            return answer(200, calendars=len(store.data["calendars"]),
                          reservations=sum(len(r) for r in store.data["reservations"].values()))
    if len(parts) == 3 and parts[0] == "calendars":
        return calendar(req, parts[1] + "/" + parts[2])
    if len(parts) == 2 and parts[0] == "reservations":
        return reservation(req, parts[1])
    return answer(404, message="Ismeretlen végpont: " + req.path)


def body(req):
    return json.loads(req.body.decode("utf-8"))


def calendar(req, key):
    """GET lists the slots; POST of the clearing entry (type 0, no times) empties the calendar, POST of
    one entry or an array of entries adds them."""
    if req.method == "GET":
        cal = store.data["calendars"].get(key)
        return answer(200, slots=cal["slots"] if cal else [])
    try:
        data = body(req)
    except ValueError as e:
        return answer(400, message="Hibás JSON: %s" % e)
    with store.lock:
        cal = store.data["calendars"].setdefault(key, {"slots": []})
        if isinstance(data, dict) and str(data.get("type")) == "0" and data.get("timeStart") is None:
            cal["slots"] = []
            cal["cleared"] = datetime.now().strftime(STAMP)
            store.save()
            return answer(200, calendar=key, slots=0)
        entries = data if isinstance(data, list) else [data]
        for e in entries:
            wrong = slot_error(e)
            if wrong:
                return answer(400, message=wrong)
        cal["slots"] += [dict(e, id=uuid.uuid4().hex[:12]) for e in entries]
        store.save()
        return answer(200, calendar=key, slots=len(cal["slots"]))


def slot_error(e):
    if str(e.get("type")) not in ("0", "1", "2", "3"):
        return "Ismeretlen időpont típus: %s" % e.get("type")
    if not isinstance(e.get("day"), int) or not 0 <= e["day"] <= 6:
        return "Hibás nap: %s" % e.get("day")
    start, end = str(e.get("timeStart")), str(e.get("timeEnd"))
    if not HHMM.match(start) or not HHMM.match(end) or start >= end:
        return "Hibás időtartam: %s-%s" % (start, end)
    if str(e.get("type")) == "3" and not (str(e.get("year")).isdigit() and isinstance(e.get("week"), int)):
        return "Egyszeri időponthoz év és hét kell"
    return ""


def reservation(req, inst):
    """POST one booking (id, modify, userAz, timeStart, timeEnd); a booking that overlaps another of
    the same doctor is refused; modify=1 replaces a booking with the same id. GET lists them."""
    if req.method == "GET":
        return answer(200, reservations=list(store.data["reservations"].get(inst, {}).values()))
    try:
        b = body(req)
        start = datetime.strptime(b["timeStart"], STAMP)
        end = datetime.strptime(b["timeEnd"], STAMP)
    except (ValueError, KeyError, TypeError) as e:
        return answer(400, message="Hibás foglalás: %s" % e)
    ext, user = str(b.get("id", "")).strip(), str(b.get("userAz", "")).strip()
    if ext == "" or user == "" or end <= start:
        return answer(400, message="Hiányos foglalás vagy hibás időtartam")
    with store.lock:
        books = store.data["reservations"].setdefault(inst, {})
        old = books.get(ext)
        if old is not None and str(b.get("modify")) != "1":
            return answer(409, message="A foglalás már létezik: %s" % ext)
        for other in books.values():
            if other["id"] != ext and other["userAz"] == user and \
                    datetime.strptime(other["timeStart"], STAMP) < end and start < datetime.strptime(other["timeEnd"], STAMP):
                return answer(409, message="Az időpont már foglalt (%s)" % other["id"])
        rec = {"id": ext, "userAz": user, "timeStart": b["timeStart"], "timeEnd": b["timeEnd"],
               "mymedioId": old["mymedioId"] if old else uuid.uuid4().hex[:12],
               "updated": datetime.now().strftime(STAMP)}
        books[ext] = rec
        store.save()
    return answer(200, reservationId=rec["mymedioId"])
