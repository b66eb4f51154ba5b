"""SOAP helpers of the services' stand-in: reading requests, writing answers, keeping stores."""
import json
import os
import threading
import uuid
import xml.etree.ElementTree as ET
from datetime import datetime, timedelta, timezone
from xml.sax.saxutils import escape

CT12 = "application/soap+xml;charset=utf-8"
CT11 = "text/xml;charset=utf-8"
SOAP12 = "http://www.w3.org/2003/05/soap-envelope"
SAML = "urn:oasis:names:tc:SAML:2.0:assertion"
STORE_DIR = os.path.join(os.path.dirname(os.path.abspath(__file__)), ".store")


def parse(body):
    return ET.fromstring(body)


def local(tag):
    return tag.rsplit("}", 1)[-1]


def find(root, name):
    """First element whose local name is name, or None."""
    for el in root.iter():
        if local(el.tag) == name:
            return el
    return None


def text(root, name, default=""):
    el = find(root, name)
    return (el.text or "").strip() if el is not None else default


def operation(root):
    """Local name of the first element in the SOAP body."""
    body = find(root, "Body")
    for child in body:
        return local(child.tag)
    return ""


def envelope(body, header=""):
    return ('<soap:Envelope xmlns:soap="%s"><soap:Header>%s</soap:Header><soap:Body>%s</soap:Body></soap:Envelope>'
            % (SOAP12, header, body))


def fault(code, reason):
    return envelope('<soap:Fault><soap:Code><soap:Value>soap:%s</soap:Value></soap:Code>'
                    '<soap:Reason><soap:Text xml:lang="hu">%s</soap:Text></soap:Reason></soap:Fault>'
                    % (code, escape(reason)))


def now(offset=0):
    return (datetime.now(timezone.utc) + timedelta(seconds=offset)).strftime("%Y-%m-%dT%H:%M:%S.%f")[:-3] + "Z"


def new_id():
    return str(uuid.uuid4())


class Store:
    """A service's records, written to .store/<name>.json after each change and read back when the
    server starts, so they outlive a restart; a new store begins with `initial`."""

    def __init__(self, name, initial=None):
        self.path = os.path.join(STORE_DIR, name + ".json")
        self.lock = threading.Lock()
        if os.path.exists(self.path):
            with open(self.path, encoding="utf-8") as f:
                self.data = json.load(f)
        else:
            self.data = initial if initial is not None else {}

    def save(self):
        os.makedirs(STORE_DIR, exist_ok=True)
        with open(self.path, "w", encoding="utf-8") as f:
            json.dump(self.data, f, indent=1, ensure_ascii=False, default=str)


def eeszt_error(message, code, severity="ERROR"):
    """EESZT's error block, as the connector reads it (errorMessages with message, severity, code)."""
    return ('<errorMessages xmlns="http://eeszt.gov.hu/ns/common/ws/errorTypes/v1"><message>%s</message>'
            '<severity>%s</severity><code>%s</code></errorMessages>' % (escape(message), severity, escape(code)))
