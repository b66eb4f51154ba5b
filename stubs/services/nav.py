"""NAV Online Számla stand-in (api-test.onlineszamla.nav.gov.hu): invoiceService v3 tokenExchange,
manageInvoice and queryTransactionStatus, and v2 queryInvoiceCheck.
Technical users are registered at NAV, so they are seeded from data/nav.json (login, the SHA-512
hash of the password, tax number, signing key, exchange key). Every request is checked like NAV
does: the password hash, the tax number and the request signature (SHA3-512 of requestId +
timestamp as yyyyMMddHHmmss + signing key, for manageInvoice followed by the SHA3-512 of each
operation + invoiceData). tokenExchange issues a one-use token, valid for 5 minutes, sent AES-128-ECB
encrypted with the user's exchange key; manageInvoice takes the invoices only with such a token and
issues a transaction id; the transaction's status moves on with each query, RECEIVED, PROCESSING,
then DONE, or ABORTED with the validation messages for an invoice it rejects (invoiceData that is
not XML or has no number, a number already known, a gross total that is not net + VAT). Invoices
that reached DONE are known to queryInvoiceCheck. Errors come as GeneralErrorResponse with
funcCode ERROR, errorCode and message."""
import base64
import hashlib
import json
import os
import random
import re
import string
import xml.etree.ElementTree as ET
from xml.sax.saxutils import escape

import soap

API3 = "http://schemas.nav.gov.hu/OSA/3.0/api"
API2 = "http://schemas.nav.gov.hu/OSA/2.0/api"
COMMON = "http://schemas.nav.gov.hu/NTCA/1.0/common"
CT = "application/xml;charset=UTF-8"

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "data", "nav.json"), encoding="utf-8") as f:
    USERS = {u["login"]: u for u in json.load(f)["users"]}

# tokens: token -> login, validity, used; transactions: id -> the upload and its invoices' progress;
# invoices: tax number -> invoice number -> transaction id (the invoices NAV knows).
store = soap.Store("nav", {"tokens": {}, "transactions": {}, "invoices": {}})


class NavError(Exception):
    def __init__(self, code, message):
        Exception.__init__(self, message)
        self.code = code


# ---- AES-128 (encryption only), for the exchange token --------------------------------------

def _xtime(a):
    return ((a << 1) ^ 0x1B) & 0xFF if a & 0x80 else a << 1


def _rotl8(x, s):
    return ((x << s) | (x >> (8 - s))) & 0xFF


def _make_sbox():
    sbox, p, q = [0] * 256, 1, 1
    while True:
        p = p ^ _xtime(p)                                   # p * 3
        q ^= q << 1
        q ^= q << 2
        q ^= q << 4
        q &= 0xFF
        if q & 0x80:
            q ^= 0x09                                       # q / 3
        sbox[p] = q ^ _rotl8(q, 1) ^ _rotl8(q, 2) ^ _rotl8(q, 3) ^ _rotl8(q, 4) ^ 0x63
        if p == 1:
            break
    sbox[0] = 0x63
    return sbox


SBOX = _make_sbox()


def _round_keys(key):
    w = [list(key[i:i + 4]) for i in range(0, 16, 4)]
    rcon = 1
    for i in range(4, 44):
        t = list(w[i - 1])
        if i % 4 == 0:
            t = [SBOX[b] for b in t[1:] + t[:1]]
            t[0] ^= rcon
            rcon = _xtime(rcon)
        w.append([a ^ b for a, b in zip(w[i - 4], t)])
    return [sum(w[r * 4:r * 4 + 4], []) for r in range(11)]


def _encrypt_block(block, keys):
    s = [b ^ k for b, k in zip(block, keys[0])]
    for r in range(1, 11):
        s = [SBOX[b] for b in s]
        s = [s[(i + 4 * (i % 4)) % 16] for i in range(16)]  # ShiftRows (column-major state)
        if r < 10:
            m = []
            for c in range(4):
                a = s[4 * c:4 * c + 4]
                t = a[0] ^ a[1] ^ a[2] ^ a[3]
                m += [a[i] ^ t ^ _xtime(a[i] ^ a[(i + 1) % 4]) for i in range(4)]
            s = m
        s = [b ^ k for b, k in zip(s, keys[r])]
    return bytes(s)


def aes128_ecb_encrypt(key, data):
    """AES-128-ECB with PKCS#7 padding."""
    keys = _round_keys(key)
    pad = 16 - len(data) % 16
    data += bytes([pad]) * pad
    return b"".join(_encrypt_block(data[i:i + 16], keys) for i in range(0, len(data), 16))


# ---- requests and answers -------------------------------------------------------------------

def sha3(s):
    return hashlib.sha3_512(s.encode("ascii", "replace")).hexdigest().upper()


def _parse(req):
    try:
        return soap.parse(req.body)
    except ET.ParseError as e:
        raise NavError("INVALID_REQUEST", "A kérés nem értelmezhető XML: %s" % e)


def _auth(root, extra=""):
    """The technical user of the request, after checking its password hash, tax number and signature."""
    user = USERS.get(soap.text(root, "login"))
    if user is None or soap.text(root, "passwordHash").upper() != user["passwordHash"]:
        raise NavError("INVALID_SECURITY_USER", "Helytelen authentikációs adatok!")
    if soap.text(root, "taxNumber") != user["taxNumber"]:
        raise NavError("INVALID_USER_RELATION", "A felhasználó nem jogosult a megadott adószám nevében eljárni!")
    stamp = re.sub(r"\D", "", soap.text(root, "timestamp"))[:14]
    if soap.text(root, "requestSignature").upper() != sha3(soap.text(root, "requestId") + stamp + user["signKey"] + extra):
        raise NavError("INVALID_REQUEST_SIGNATURE", "Helytelen kérés aláírás!")
    return user


def _answer(api, name, root, body, func="OK", error=""):
    """An answer in NAV's layout: header (requestId echoed), result (funcCode and, for an error,
    errorCode and message), then the body. v3 keeps header and result in the common namespace."""
    rid, now = escape(soap.text(root, "requestId")) if root is not None else "", soap.now()
    if api == API3:
        head = ('<header xmlns="%s"><requestId>%s</requestId><timestamp>%s</timestamp><requestVersion>3.0</requestVersion>'
                '<headerVersion>1.0</headerVersion></header><result xmlns="%s"><funcCode>%s</funcCode>%s</result>'
                % (COMMON, rid, now, COMMON, func, error))
    else:
        head = ('<header><requestId>%s</requestId><timestamp>%s</timestamp><requestVersion>2.0</requestVersion>'
                '<headerVersion>1.0</headerVersion></header><result><funcCode>%s</funcCode>%s</result>' % (rid, now, func, error))
    return '<?xml version="1.0" encoding="UTF-8"?><%s xmlns="%s">%s%s</%s>' % (name, api, head, body, name)


def _service(api):
    def wrap(handler):
        def serve(req):
            root = None
            try:
                root = _parse(req)
                return 200, CT, _answer(api, handler.__name__[0].upper() + handler.__name__[1:] + "Response", root,
                                        handler(root))
            except NavError as e:
                return 400, CT, _answer(api, "GeneralErrorResponse", root, "", "ERROR",
                                        "<errorCode>%s</errorCode><message>%s</message>" % (e.code, escape(str(e))))
        return serve
    return wrap


@_service(API3)
def tokenExchange(root):
    user = _auth(root)
    token = "%s-%s" % (soap.new_id(), "".join(random.choice(string.ascii_lowercase + string.digits) for _ in range(12)))
    valid_from, valid_to = soap.now(), soap.now(300)
    with store.lock:
        store.data["tokens"][token] = {"login": user["login"], "validFrom": valid_from, "validTo": valid_to, "used": False}
        store.save()
    encoded = base64.b64encode(aes128_ecb_encrypt(user["exchangeKey"].encode("utf-8"), token.encode("ascii"))).decode()
    return ("<encodedExchangeToken>%s</encodedExchangeToken><tokenValidityFrom>%s</tokenValidityFrom>"
            "<tokenValidityTo>%s</tokenValidityTo>" % (encoded, valid_from, valid_to))


def _child(el, name):
    return next(((c.text or "").strip() for c in el if soap.local(c.tag) == name), "")


def _amount(inv, name):
    try:
        return float(soap.text(inv, name, "0"))
    except ValueError:
        return 0.0


def _validate(user, operation, data):
    """(invoice number, final status, validation messages) for one invoice of an upload."""
    try:
        inv = ET.fromstring(base64.b64decode(data))
    except Exception as e:
        return "", "ABORTED", [("technical", "SCHEMA_VIOLATION", "Az invoiceData nem értelmezhető: %s" % e)]
    number = soap.text(inv, "invoiceNumber")
    if number == "":
        return "", "ABORTED", [("technical", "SCHEMA_VIOLATION", "Hiányzik a számla sorszáma (invoiceNumber).")]
    messages = []
    if operation == "CREATE" and number in store.data["invoices"].get(user["taxNumber"], {}):
        messages.append(("business", "INVOICE_NUMBER_NOT_UNIQUE", "A számla sorszáma (%s) már szerepel a rendszerben." % number))
    net, vat, gross = (_amount(inv, n) for n in ("invoiceNetAmount", "invoiceVatAmount", "invoiceGrossAmount"))
    if abs(net + vat - gross) > 0.005:
        messages.append(("business", "INCORRECT_SUMMARY_CALCULATION_GROSS",
                         "A számla bruttó összege (%.2f) nem egyezik a nettó és az ÁFA összegével (%.2f)." % (gross, net + vat)))
    return number, "ABORTED" if messages else "DONE", messages


@_service(API3)
def manageInvoice(root):
    ops = [el for el in root.iter() if soap.local(el.tag) == "invoiceOperation" and len(el)]
    user = _auth(root, "".join(sha3(_child(op, "invoiceOperation") + _child(op, "invoiceData")) for op in ops))
    with store.lock:
        token = store.data["tokens"].get(soap.text(root, "exchangeToken"))
        if token is None or token["used"] or token["login"] != user["login"] or token["validTo"] < soap.now():
            raise NavError("INVALID_EXCHANGE_TOKEN", "Érvénytelen vagy lejárt adatcsere token!")
        if not ops:
            raise NavError("INVALID_REQUEST", "A kérés nem tartalmaz számlaműveletet.")
        token["used"] = True
        tid = "".join(random.choice(string.ascii_uppercase + string.digits) for _ in range(16))
        while tid in store.data["transactions"]:
            tid = "".join(random.choice(string.ascii_uppercase + string.digits) for _ in range(16))
        invoices = []
        for op in ops:
            number, final, messages = _validate(user, _child(op, "invoiceOperation"), _child(op, "invoiceData"))
            invoices.append({"index": _child(op, "index"), "operation": _child(op, "invoiceOperation"),
                             "invoiceNumber": number, "final": final, "messages": messages, "status": "RECEIVED"})
        store.data["transactions"][tid] = {"taxNumber": user["taxNumber"], "login": user["login"],
                                           "requestId": soap.text(root, "requestId"), "received": soap.now(),
                                           "invoices": invoices}
        store.save()
    return "<transactionId>%s</transactionId>" % tid


NEXT = {"RECEIVED": "PROCESSING", "PROCESSING": None}


@_service(API3)
def queryTransactionStatus(root):
    user = _auth(root)
    with store.lock:
        t = store.data["transactions"].get(soap.text(root, "transactionId"))
        if t is None or t["taxNumber"] != user["taxNumber"]:
            return ""
        results = ""
        for inv in t["invoices"]:
            messages = "".join(
                "<%sValidationMessages><validationResultCode>ERROR</validationResultCode><validationErrorCode>%s</validationErrorCode>"
                "<message>%s</message></%sValidationMessages>" % (kind, code, escape(text), kind)
                for kind, code, text in inv["messages"]) if inv["status"] == "ABORTED" else ""
            results += ("<processingResult><index>%s</index><invoiceStatus>%s</invoiceStatus>%s"
                        "<compressedContentIndicator>false</compressedContentIndicator></processingResult>"
                        % (escape(inv["index"]), inv["status"], messages))
            if inv["status"] in NEXT:
                inv["status"] = NEXT[inv["status"]] or inv["final"]
                if inv["status"] == "DONE":
                    store.data["invoices"].setdefault(t["taxNumber"], {})[inv["invoiceNumber"]] = soap.text(root, "transactionId")
        store.save()
    return "<processingResults>%s<originalRequestVersion>3.0</originalRequestVersion></processingResults>" % results


@_service(API2)
def queryInvoiceCheck(root):
    user = _auth(root)
    with store.lock:
        known = soap.text(root, "invoiceNumber") in store.data["invoices"].get(user["taxNumber"], {})
    return "<invoiceCheckResult>%s</invoiceCheckResult>" % ("true" if known else "false")
