"""EESZT e-referral (eBeutaló, BEU-EPU Service) stand-in: searcheBeutalo lists the referrals of
the patient asked for (betegID, and TAJ when sent) that were issued in the period
beutaloIdoszakKezdet..beutaloIdoszakVege and that the institution asking (ellatointezmeny) issued,
receives, or that name no receiver; updateeBeutalo records a practice's referral by its
integrationId, or changes it when that integrationId is already recorded (the store issues the
id, answered as EESZTID/id); deleteeBeutalo withdraws a referral by its id. Referrals issued
elsewhere are created by EESZT itself, so the store is seeded from data/beu.json. Answers name
their elements as the connector reads and sends them (ervenytessegDatuma among them). A search with
no match answers without businessMessageContent; a missing or unknown key gets EESZT's error block;
a ticket the STS did not issue is refused."""
import copy
import json
import os
from datetime import date, datetime
from xml.sax.saxutils import escape

import soap
import sts

EPU = "http://eeszt.gov.hu/ns/epu/ws/EPUService/v1"
MSG = "http://eeszt.gov.hu/ns/common/ws/messageTypes/v1"
HDR = "http://eeszt.gov.hu/ns/common/ws/messageHeaderTypes/v1"
DOC = "http://eeszt.gov.hu/ns/epu/ws/eBeutalo/v1"

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "data", "beu.json"), encoding="utf-8") as f:
    seed = json.load(f)
store = soap.Store("beu", {"nextId": seed["nextId"], "referrals": {r["id"]: r for r in seed["referrals"]}})
store.save()


def blank(rec):
    """A referral's layout with every value emptied (flags false): what a new referral starts from."""
    return {k: blank(v) if isinstance(v, dict) else ("false" if v in ("true", "false") else "") for k, v in rec.items()}


LAYOUT = blank(seed["referrals"][0])


def to_dict(el):
    return {soap.local(c.tag): to_dict(c) if len(c) else (c.text or "").strip() for c in el}


def merge(rec, new):
    """Writes new into rec; keys match case-insensitively, so rec keeps its own spellings."""
    for k, v in new.items():
        key = next((x for x in rec if x.lower() == k.lower()), k)
        if isinstance(v, dict) and isinstance(rec.get(key), dict):
            merge(rec[key], v)
        else:
            rec[key] = v


def xml(d):
    return "".join("<%s>%s</%s>" % (k, xml(v) if isinstance(v, dict) else escape(v), k) for k, v in d.items())


def answer(root, operation, content=None):
    """The operation's response; content (XML text) goes into businessMessageContent unless None."""
    header = ('<businessMessageHeader xmlns="%s"><logging xmlns="%s"><callerTransactionId>%s</callerTransactionId>'
              '<EESZTtransactionId>%s</EESZTtransactionId><processedAt>%s</processedAt></logging></businessMessageHeader>'
              % (MSG, HDR, escape(soap.text(root, "callerTransactionId")), soap.new_id(), soap.now()))
    body = "" if content is None else "<businessMessageContent>%s</businessMessageContent>" % content
    return 200, soap.CT12, soap.envelope('<%sResponse xmlns="%s">%s%s</%sResponse>' % (operation, EPU, header, body, operation))


def error(message, code):
    return 200, soap.CT12, soap.envelope(soap.eeszt_error(message, code))


def matches(r, id_type, id_value, taj, first, last, institution):
    patient, receiver = r["beteg"], r["fogadoIntezmeny"]["intezmenykod"]
    return (patient["betegID"]["IDTipus"] == id_type and patient["betegID"]["IDErtek"] == id_value
            and taj in ("", patient["TAJ"]) and first <= date.fromisoformat(r["kiallitasDatuma"]) <= last
            and (institution in ("", receiver, r["beutaloIntezmeny"]["intezmenykod"]) or receiver == ""))


def search(root):
    id_type, id_value, taj = soap.text(root, "IDTipus"), soap.text(root, "IDErtek"), soap.text(root, "TAJ")
    institution = soap.text(root, "ellatointezmeny")
    if id_value == "":
        return error("A beteg azonosítója hiányzik", "BEU-001")
    try:
        first, last = date.fromisoformat(soap.text(root, "beutaloIdoszakKezdet")), date.fromisoformat(soap.text(root, "beutaloIdoszakVege"))
    except ValueError:
        return error("Hibás időszak (beutaloIdoszakKezdet, beutaloIdoszakVege)", "BEU-002")
    with store.lock:
        found = [r for r in store.data["referrals"].values() if matches(r, id_type, id_value, taj, first, last, institution)]
        rows = "".join('<s01:eBeutalo xmlns:s01="%s" xmlns="%s">%s</s01:eBeutalo>' % (EPU, DOC, xml(r))
                       for r in sorted(found, key=lambda r: r["kiallitasDatuma"]))
    return answer(root, "searcheBeutalo", rows if found else None)


def update(root):
    integration_id = soap.text(root, "integrationId")
    content = soap.find(root, "businessContent")
    if integration_id == "" or content is None:
        return error("Az integrationId és a beutaló adatai kötelezőek", "BEU-003")
    new = to_dict(content)
    try:
        date.fromisoformat(new["kiallitasDatuma"]), date.fromisoformat(new["beteg"]["szuletesiDatum"])
    except (KeyError, ValueError):
        return error("Hibás vagy hiányzó dátum (kiallitasDatuma, szuletesiDatum)", "BEU-004")
    stamp = datetime.now().strftime("%Y-%m-%dT%H:%M:%S")
    with store.lock:
        rec = next((r for r in store.data["referrals"].values() if r["integrationId"] == integration_id), None)
        if rec is None:
            rec = copy.deepcopy(LAYOUT)
            rec["id"] = str(store.data["nextId"])
            store.data["nextId"] += 1
            rec.update(integrationId=integration_id, beutaloAzonosito="BE" + rec["id"], beutaloQR="BE" + rec["id"],
                       beutaloTipus="1", beutaloAllapot="KIADOTT", rogzitesIdeje=stamp)
            store.data["referrals"][rec["id"]] = rec
        merge(rec, new)
        rec["utolsoAllapotValtozasIdeje"] = stamp
        store.save()
        return answer(root, "updateeBeutalo", "<EESZTID><id>%s</id></EESZTID>" % rec["id"])


def delete(root):
    ident = soap.find(root, "eBeutaloID")
    referral_id = soap.text(ident, "id") if ident is not None else ""
    if referral_id == "" or soap.text(root, "torlesOka") == "":
        return error("A beutaló azonosítója és a törlés oka kötelező", "BEU-005")
    with store.lock:
        if store.data["referrals"].pop(referral_id, None) is None:
            return error("Nincs ilyen azonosítójú beutaló: " + referral_id, "BEU-006")
        store.save()
    return answer(root, "deleteeBeutalo", "")


OPERATIONS = {"searcheBeutaloRequest": search, "updateeBeutaloRequest": update, "deleteeBeutaloRequest": delete}


def service(req):
    root = soap.parse(req.body)
    refused = sts.refused(root)
    if refused:
        return refused
    operation = OPERATIONS.get(soap.operation(root))
    if operation is None:
        return 500, soap.CT12, soap.fault("Sender", "Ismeretlen művelet: " + soap.operation(root))
    return operation(root)
