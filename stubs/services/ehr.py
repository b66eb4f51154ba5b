"""EESZT health documents (EHR) stand-in: getDocumentList of EHRService v2 (/EHR_v2) lists the
documents of the patient (TAJ) asked for whose timeStamp falls between fromDate and toDate, newest
first. Documents are created by EESZT itself, so the store is seeded from data/ehr.json. A missing
TAJ or an unreadable date gets EESZT's error block; a ticket the STS did not issue is refused."""
import json
import os
from datetime import date
from xml.sax.saxutils import escape

import soap
import sts

NS = "http://eeszt.gov.hu/ns/ehr/ws/EHRService/v2"
FIELDS = ["id", "version", "documentId", "documentType", "firstName", "lastName", "stampNo", "timeStamp", "EKATID",
          "mimeType", "caseType", "hospitalCode", "hospitalDescr", "caseId", "admTs", "dischTs", "deptCode", "deptDescr",
          "diagnose", "WHO"]

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "data", "ehr.json"), encoding="utf-8") as f:
    store = soap.Store("ehr", {d["id"]: d for d in json.load(f)["documents"]})
store.save()


def v2(req):
    root = soap.parse(req.body)
    refused = sts.refused(root)
    if refused:
        return refused
    if soap.operation(root) != "getDocumentListRequest":
        return 500, soap.CT12, soap.fault("Sender", "Ismeretlen művelet: " + soap.operation(root))
    taj = soap.text(root, "taj")
    if taj == "":
        return 200, soap.CT12, soap.envelope(soap.eeszt_error("A beteg TAJ száma hiányzik", "EHR-001"))
    try:
        first, last = date.fromisoformat(soap.text(root, "fromDate")), date.fromisoformat(soap.text(root, "toDate"))
    except ValueError:
        return 200, soap.CT12, soap.envelope(soap.eeszt_error("Hibás időszak (fromDate, toDate)", "EHR-002"))
    with store.lock:
        docs = sorted((d for d in store.data.values()
                       if d["patient"] == taj and first <= date.fromisoformat(d["timeStamp"][:10]) <= last),
                      key=lambda d: d["timeStamp"], reverse=True)
    rows = "".join("<s01:documentList>%s</s01:documentList>" % "".join("<%s>%s</%s>" % (k, escape(d[k]), k) for k in FIELDS)
                   for d in docs)
    return 200, soap.CT12, soap.envelope('<s01:getDocumentListResponse xmlns:s01="%s" xmlns="%s"><s01:businessMessageContent>%s'
                                         '</s01:businessMessageContent></s01:getDocumentListResponse>' % (NS, NS, rows))
