"""EESZT assistive-device prescription (eGYSE) stand-in: the core service at /EGYSE/Service
(prescriptionCreate, prescriptionSearchByPatient, prescriptionSearchById) and the SP service at
/EGYSE/SPService (prescriptionDelete, SOAP 1.1). A new prescription arrives as the Base64 payload
document; it must name the patient and carry its products (exactly one for the single-product type
6), and is kept under the id the store issues ("27" and ten digits). A search by patient answers the
patient's prescriptions issued in the period with their products; a search by id gives the payload
back; a deleted prescription is gone. A ticket the STS did not issue is refused."""
import base64
import xml.etree.ElementTree as ET
from datetime import datetime, timedelta
from xml.sax.saxutils import escape

import soap
import sts

CORE = "http://eeszt.gov.hu/ns/egyse/ws/EGYSECoreService/v1"
SP = "http://eeszt.gov.hu/ns/egyse/ws/EGYSESPService/v1"
TYPES = "http://eeszt.gov.hu/ns/common/ws/messageTypes/v3"
HEADER = "http://eeszt.gov.hu/ns/common/ws/messageHeaderTypes/v3"
COMMON = "http://eeszt.gov.hu/ns/egyse/ws/Common/v1"
P = {"p": "http://egyse.eeszt.okfo.hu/payload/prescription/V1", "c": "http://egyse.eeszt.okfo.hu/payload/common/V1"}
INITIATOR = ["userId", "userName", "organizationId", "organizationName", "organizationUnitId", "organizationUnitName"]
VALID_DAYS = 90

store = soap.Store("gyse", {"last": 0, "prescriptions": {}})


def issue():
    """The next prescription id of the store (called under its lock)."""
    store.data["last"] += 1
    return "27%010d" % store.data["last"]


def ptext(el, path):
    found = el.find(path, P)
    return (found.text or "").strip() if found is not None else ""


def answer(root, operation, ns, content, ctype=soap.CT12, status="OK"):
    """The operation's response in the request's SOAP envelope, with EESZT's message header."""
    env = root.tag[1:].split("}")[0]
    head = ('<h:logging><h:callerTransactionId>%s</h:callerTransactionId><h:callerSessionID>%s</h:callerSessionID>'
            '</h:logging><h:receivedAt>%s</h:receivedAt><h:processedAt>%s</h:processedAt>'
            '<h:EESZTtransactionId>%s</h:EESZTtransactionId>') % (
        escape(soap.text(root, "callerTransactionId")), escape(soap.text(root, "callerSessionID")),
        soap.now(), soap.now(), soap.new_id())
    return 200, ctype, ('<soap:Envelope xmlns:soap="%s"><soap:Body><s:%sResponse xmlns:s="%s" xmlns:t="%s" '
                        'xmlns:h="%s" xmlns:c="%s"><t:businessMessageHeader>%s</t:businessMessageHeader>'
                        '<t:status>%s</t:status>%s</s:%sResponse></soap:Body></soap:Envelope>') % (
        env, operation, ns, TYPES, HEADER, COMMON, head, status, content, operation)


def error(message, code):
    return 200, soap.CT12, soap.envelope(soap.eeszt_error(message, code))


def create(root):
    try:
        payload = base64.b64decode(soap.text(root, "xml")).decode("utf-8")
        doc = ET.fromstring(payload)
    except Exception as e:
        return error("A vény XML nem értelmezhető: %s" % e, "EGYSE-001")
    patient_id = ptext(doc, "p:patient/c:identifier/c:id")
    products = doc.findall("p:products/p:product", P)
    kind = ptext(doc, "p:productType/c:code")
    if patient_id == "":
        return error("Hiányzó betegazonosító", "EGYSE-002")
    if not products:
        return error("A vényen nincs termék", "EGYSE-003")
    if kind == "6" and len(products) != 1:
        return error("Egy termékes vényen %d termék szerepel" % len(products), "EGYSE-004")
    issued = datetime.strptime(ptext(doc, "p:prescriptionTimestamp")[:19], "%Y-%m-%dT%H:%M:%S")
    record = {
        "integrationId": soap.text(root, "integrationId"),
        "user": sts.user_of(root),
        "status": "ACTIVE",
        "patientId": patient_id,
        "patientIdType": ptext(doc, "p:patient/c:identifier/c:type/c:code"),
        "gender": ptext(doc, "p:patient/c:gender/c:code"),
        "productType": kind,
        "prescriptionTimestamp": issued.isoformat(),
        "validFrom": issued.isoformat(),
        "validTo": (issued + timedelta(days=VALID_DAYS)).isoformat(),
        "products": [{"productName": ptext(p, "p:ttt/c:name") or ptext(p, "p:iso/p:name"),
                      "ttt": ptext(p, "p:ttt/c:code"), "iso": ptext(p, "p:iso/p:code")} for p in products],
        "xml": payload,
    }
    initiator = soap.find(root, "initiator")
    for name in INITIATOR:
        record[name] = soap.text(initiator, name)
    with store.lock:
        pid = issue()
        store.data["prescriptions"][pid] = record
        store.save()
    return answer(root, "prescriptionCreate", CORE, "<c:prescriptionId>%s</c:prescriptionId>" % pid)


def listed(pid, r):
    fields = ["prescriptionId", "status", "validFrom", "validTo", "prescriptionTimestamp"] + INITIATOR
    r = dict(r, prescriptionId=pid)
    return '<prescription xmlns="%s">%s%s</prescription>' % (
        CORE, "".join("<%s>%s</%s>" % (f, escape(r[f]), f) for f in fields),
        "".join("<products>%s</products>" % "".join("<%s>%s</%s>" % (k, escape(p[k]), k) for k in ("productName", "ttt", "iso"))
                for p in r["products"]))


def search_by_patient(root):
    pid, kind = soap.text(root, "patientId"), soap.text(root, "patientIdType")
    start, end, active = soap.text(root, "startDate")[:10], soap.text(root, "endDate")[:10], soap.text(root, "active")
    if pid == "":
        return error("Hiányzó betegazonosító", "EGYSE-002")
    with store.lock:
        found = [listed(i, r) for i, r in sorted(store.data["prescriptions"].items())
                 if r["patientId"] == pid and r["patientIdType"] == kind
                 and (start == "" or r["prescriptionTimestamp"][:10] >= start)
                 and (end == "" or r["prescriptionTimestamp"][:10] <= end)
                 and (active.lower() != "true" or r["status"] == "ACTIVE")]
    return answer(root, "prescriptionSearchByPatient", CORE, "<s:prescriptions>%s</s:prescriptions>" % "".join(found))


def search_by_id(root):
    pid = soap.text(root, "prescriptionId")
    with store.lock:
        r = store.data["prescriptions"].get(pid)
    if r is None:
        return error("A megadott vény nem található: %s" % pid, "EGYSE-404")
    return answer(root, "prescriptionSearchById", CORE, "<c:prescriptionId>%s</c:prescriptionId><c:xmlVersion>1</c:xmlVersion>"
                  "<c:xml>%s</c:xml>" % (pid, base64.b64encode(r["xml"].encode("utf-8")).decode()))


def core(req):
    root = soap.parse(req.body)
    refused = sts.refused(root)
    if refused:
        return refused
    op = soap.operation(root)
    if op == "prescriptionCreateRequest":
        return create(root)
    if op == "prescriptionSearchByPatientRequest":
        return search_by_patient(root)
    if op == "prescriptionSearchByIdRequest":
        return search_by_id(root)
    return error("Ismeretlen művelet: %s" % op, "EGYSE-000")


def sp(req):
    """The SP service's delete: a refusal comes back as a status other than OK with code and message."""
    root = soap.parse(req.body)
    refused = sts.refused(root)
    if refused:
        return refused
    op = soap.operation(root)
    if op != "prescriptionDeleteRequest":
        return error("Ismeretlen művelet: %s" % op, "EGYSE-000")
    pid, reason = soap.text(root, "prescriptionId"), soap.text(root, "deleteDesc")
    if reason == "":
        return refusal(root, "EGYSE-005", "Hiányzó törlési indoklás")
    with store.lock:
        found = store.data["prescriptions"].pop(pid, None)
        if found is not None:
            store.save()
    if found is None:
        return refusal(root, "EGYSE-404", "A megadott vény nem található: %s" % pid)
    return answer(root, "prescriptionDelete", SP, "", soap.CT11)


def refusal(root, code, message):
    return answer(root, "prescriptionDelete", SP, '<result xmlns="%s"><code>%s</code><message>%s</message></result>'
                  % (TYPES, code, escape(message)), soap.CT11, "ERROR")
