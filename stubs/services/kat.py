"""EESZT event catalogue (KAT) stand-in: getEventEntry in the V1 layout (/KAT/Public, KATService v1)
and the V2 layout (/KAT/Public_v2, KATPublicService v2). Care events are created by EESZT itself,
so the store is seeded from data/kat.json: each event with its versions, whose `data` is the event's
XML document (sent Base64-encoded, as EESZT sends it). An event is answered by the EESZT id and, in
V1, the version asked for (the latest when none is asked for); an unknown id or version gets EESZT's
error block. A ticket the STS did not issue is refused."""
import base64
import json
import os
from xml.sax.saxutils import escape

import soap
import sts

FIELDS = ["ellatasVege", "beutaloOsztaly", "beutaloOrvos", "eBeutaloId", "iranydiagnozis", "paciensIranyitoszama",
          "paciensEletkora", "paciensTovabbiSorsa", "mentesFelvetelHelye", "torzsszam", "apolastIndokloFodiagnozis",
          "ambulansNaploszam"]

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "data", "kat.json"), encoding="utf-8") as f:
    store = soap.Store("kat", {e["id"]: e for e in json.load(f)["events"]})
store.save()


def entry(event_id, version):
    """The event's entry in the version asked for (the latest for ""), or None."""
    with store.lock:
        event = store.data.get(event_id)
        if event is None:
            return None
        if version == "":
            return max(event["versions"], key=lambda v: int(v["version"]))
        return next((v for v in event["versions"] if v["version"] == version), None)


def answer(req, ns, operation, id_tag):
    root = soap.parse(req.body)
    refused = sts.refused(root)
    if refused:
        return refused
    if soap.operation(root) != operation + "Request":
        return 500, soap.CT12, soap.fault("Sender", "Ismeretlen művelet: " + soap.operation(root))
    event_id, version = soap.text(root, "id"), soap.text(root, "version")
    e = entry(event_id, version)
    if e is None:
        return 200, soap.CT12, soap.envelope(soap.eeszt_error(
            "A keresett esemény nem található (EESZT azonosító: %s%s)" % (event_id, ", verzió: " + version if version else ""),
            "KAT-404"))
    content = "".join("<%s>%s</%s>" % (k, escape(e[k]), k) for k in FIELDS if e.get(k))
    if e.get("data"):
        content += "<data>%s</data><mimeType>%s</mimeType>" % (
            base64.b64encode(e["data"].encode("utf-8")).decode(), escape(e["mimeType"]))
    return 200, soap.CT12, soap.envelope(
        '<%sResponse xmlns="%s"><businessMessageContent><esemeny><%s><EESZTID><id>%s</id><version>%s</version></EESZTID></%s>'
        '<businessContent>%s</businessContent></esemeny></businessMessageContent></%sResponse>'
        % (operation, ns, id_tag, escape(event_id), e["version"], id_tag, content, operation))


def v1(req):
    return answer(req, "http://eeszt.gov.hu/ns/kat/ws/KATService/v1", "getEventEntryV2", "esemenyID")


def v2(req):
    return answer(req, "http://eeszt.gov.hu/ns/kat/ws/KATPublicService/v2", "getEventEntry", "esemenyId")
