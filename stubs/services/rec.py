"""EESZT e-prescription (e-Recept, REC) stand-in: the REC service at /REC/Service (addPrescription,
multAddPrescription, deletePrescription, searchPrescriptionByPatient, getPrescriptionDetail,
getPrescriptionDetailExt, getPrescriptionDetailExtRev) and the SP endpoint of its business continuity
(BCP) service at /sp_recbcp/EReceptBcpService (deletePrescription, SOAP 1.1, errors as SOAP faults).
Prescriptions are kept in one store keyed by the EESZT ids it issues; a multi-prescription with
receptekSzama=N issues N prescriptions of one group, the first one not repeating. A search answers
the patient's prescriptions issued in the period (idoszakKezdete + idoszakHossza days) and leaves the
list out when there are none; a deleted prescription is gone (so every held one is active, whatever
aktivReceptek asks), and it is neither found nor deleted again. A ticket the STS did not issue is
refused."""
from datetime import date, timedelta
from xml.sax.saxutils import escape

import soap
import sts

NS = "http://eeszt.gov.hu/ns/rec/ws/RECService/v1"
TYPES = "http://eeszt.gov.hu/ns/rec/ws/RECTypes/v1"
COMMON = "http://eeszt.gov.hu/ns/common/ws/commonTypes/v1"
BCP_NS = "http://eeszt.gov.hu/ns/sp/recbcp/ws/EReceptBcpService/v1"
SOAP11 = "http://schemas.xmlsoap.org/soap/envelope/"

# Stored field, request section ("" for the whole recept) and the request element it comes from.
FIELDS = [(f, "", f) for f in (
    "idType", "idValue", "paciensNeve", "venyirasiKategoria", "szolgaltatoId", "ervenyessegKezdete", "ervenyessegVege",
    "felirasJogcime", "termekTipus", "termekNev", "termekId", "diagnozis", "diagnozisMegnevezese", "kiszereles",
    "felirtMennyiseg", "ellatva", "venyTipusa", "adagolasSzovegesen", "hatoanyagNev", "kozgyogyIgazolvanySzama",
    "kozgyogyIgazolvanyErvenyessege", "szakorvosiJavaslatotKiallitoOrvosId", "szakorvosiJavaslatKiallitasiDatuma",
    "termekLeiras", "integrationId")] + [
    ("venykiallitasDatuma", "", "venyKiallitasDatuma"), ("mennyisegiEgyseg", "", "felirasMennyisegiEgysege"),
    ("adagolasTipus", "", "adagolasTipusa"), ("utasitas", "", "orvosiUtasitas"), ("stampNo", "", "feliroOrvosId"),
    ("feliroOrvosNeve", "", "feliroOrvosNeve")] + [
    (f, "adagolasNapszakSzerint", f) for f in (
        "adagolasiMennyisegR", "adagolasiMennyisegD", "adagolasiMennyisegE", "adagolasiMennyisegLE", "adagolasiEgyseg")] + [
    ("adagolasMennyisegGyakorisagSzerint", "adagolasGyakorisagSzerint", "adagolasiMennyiseg"),
    ("adagolasEgysegGyakorisagSzerint", "adagolasGyakorisagSzerint", "adagolasiEgyseg"),
    ("adagolasGyakorisagiEgyseg", "adagolasGyakorisagSzerint", "gyakorisagiEgyseg"),
    ("adagolasGyakorisag", "adagolasGyakorisagSzerint", "gyakorisag"),
    ("adagolasIsmetlodese", "adagolasGyakorisagSzerint", "ismetlodes")]

# The leaves of a search list element, in EESZT's order.
LIST = ["id", "csoportId", "receptId", "ismetlodoVeny", "receptStatusz", "venyirasiKategoria", "szolgaltatoId",
        "venykiallitasDatuma", "ervenyessegKezdete", "ervenyessegVege", "felirasJogcime", "termekTipus", "termekNev",
        "diagnozis", "kiszereles", "felirtMennyiseg", "mennyisegiEgyseg", "ellatva", "venyTipusa", "adagolasTipus",
        "adagolasiMennyisegR", "adagolasiMennyisegD", "adagolasiMennyisegE", "adagolasiMennyisegLE", "adagolasiEgyseg",
        "adagolasSzovegesen", "utasitas", "adagolasMennyisegGyakorisagSzerint", "adagolasEgysegGyakorisagSzerint",
        "adagolasGyakorisagiEgyseg", "adagolasGyakorisag", "adagolasIsmetlodese", "firstName", "lastName", "stampNo",
        "hatoanyagNev", "kozgyogyIgazolvanySzama", "kozgyogyIgazolvanyErvenyessege",
        "szakorvosiJavaslatotKiallitoOrvosId", "szakorvosiJavaslatKiallitasiDatuma"]

store = soap.Store("rec", {"last": 0, "receptek": {}})


def issue():
    """The next id of the store (called under its lock)."""
    store.data["last"] += 1
    return "1%015d" % store.data["last"]


def leaves(record, names):
    return "".join("<%s>%s</%s>" % (n, escape(record.get(n, "")), n) for n in names)


def answer(operation, content):
    return 200, soap.CT12, soap.envelope(
        '<%sResponse xmlns="%s"><businessMessageHeader><EESZTtransactionId>%s</EESZTtransactionId>'
        '<processedAt>%s</processedAt></businessMessageHeader><businessMessageContent>%s</businessMessageContent>'
        '</%sResponse>' % (operation, NS, soap.new_id(), soap.now(), content, operation))


def error(message, code):
    return 200, soap.CT12, soap.envelope(soap.eeszt_error(message, code))


def not_found(rid):
    return error("A megadott recept nem található (EESZT azonosító: %s)" % rid, "REC-404")


def add(root, operation):
    content, rec = soap.find(root, "businessMessageContent"), soap.find(root, "recept")
    record = {}
    for field, section, source in FIELDS:
        el = soap.find(rec, section) if section else rec
        record[field] = soap.text(el, source) if el is not None else ""
    try:
        date.fromisoformat(record["venykiallitasDatuma"])
    except ValueError:
        return error("Hibás vénykiállítási dátum: " + record["venykiallitasDatuma"], "REC-100")
    if record["idValue"] == "" or record["termekNev"] == "":
        return error("A recept páciens- és termékadatai kötelezőek", "REC-100")
    name = record["feliroOrvosNeve"].rsplit(" ", 1)
    record.update(firstName=name[0] if len(name) > 1 else "", lastName=name[-1], receptStatusz="KIVALTHATO",
                  version="1", felirva=soap.now())
    count = int(soap.text(content, "receptekSzama") or "1")
    ids = []
    with store.lock:
        group = soap.text(content, "csoportId") or "5%015d" % (store.data["last"] + 1)
        for i in range(count):
            rid = issue()
            store.data["receptek"][rid] = dict(record, id=rid, receptId=rid, csoportId=group,
                                               ismetlodoVeny="true" if i else "false")
            ids.append(rid)
        store.save()
    out = "<csoportId>%s</csoportId><EESZTID><id>%s</id><version>1</version></EESZTID>" % (group, ids[0])
    if operation == "multAddPrescription":
        out += '<receptIds xmlns:s01="%s">%s</receptIds>' % (COMMON, "".join(
            "<s01:BusinessObjectIdentification><id>%s</id><version>1</version></s01:BusinessObjectIdentification>" % i
            for i in ids))
    return answer(operation, out)


def delete(root, operation):
    eid = soap.find(root, "EESZTID")
    rid, version = soap.text(eid, "id"), soap.text(eid, "version")
    with store.lock:
        record = store.data["receptek"].get(rid)
        if record is None:
            return not_found(rid)
        if version and version != record["version"]:
            return error("A recept verziója (%s) eltér a tárolttól (%s)" % (version, record["version"]), "REC-409")
        del store.data["receptek"][rid]
        store.save()
    return answer(operation, "<EESZTID><id>%s</id><version>%d</version></EESZTID>" % (rid, int(record["version"]) + 1))


def search(root, operation):
    try:
        start = date.fromisoformat(soap.text(root, "idoszakKezdete")[:10])
        end = start + timedelta(days=int(soap.text(root, "idoszakHossza")))
    except ValueError:
        return error("Hibás keresési időszak", "REC-101")
    who = (soap.text(root, "idType"), soap.text(root, "idValue"))
    with store.lock:
        found = [r for r in store.data["receptek"].values() if (r["idType"], r["idValue"]) == who
                 and start <= date.fromisoformat(r["venykiallitasDatuma"]) < end]
    if not found:
        return answer(operation, "")
    return answer(operation, '<prescriptionGivingOutCompositeList xmlns:s01="%s">%s</prescriptionGivingOutCompositeList>'
                  % (TYPES, "".join("<s01:listElement>%s</s01:listElement>" % leaves(r, LIST) for r in found)))


def detail(root, operation):
    rid = soap.text(soap.find(root, "EESZTID"), "id")
    with store.lock:
        r = store.data["receptek"].get(rid)
    if r is None:
        return not_found(rid)
    ext = dict(gyogyszerTermekLeiras=r["termekLeiras"] or " ".join(x for x in (r["termekNev"], r["kiszereles"]) if x),
               diagnozisMegnevezes=r["diagnozisMegnevezese"])
    return answer(operation, "<recept><EESZTID><id>%s</id><version>%s</version></EESZTID>%s</recept>%s" % (
        rid, r["version"], leaves(r, [n for n in LIST[1:] if r.get(n)]), leaves(ext, ext)))


OPERATIONS = {"addPrescription": add, "multAddPrescription": add, "deletePrescription": delete,
              "searchPrescriptionByPatient": search, "getPrescriptionDetail": detail,
              "getPrescriptionDetailExt": detail, "getPrescriptionDetailExtRev": detail}


def service(req):
    root = soap.parse(req.body)
    refused = sts.refused(root)
    if refused:
        return refused
    operation = soap.operation(root)[:-len("Request")]
    if operation not in OPERATIONS:
        return 500, soap.CT12, soap.fault("Sender", "Ismeretlen művelet: " + soap.operation(root))
    return OPERATIONS[operation](root, operation)


def bcp_fault(reason):
    return 500, soap.CT11, ('<soapenv:Envelope xmlns:soapenv="%s"><soapenv:Body><soapenv:Fault><faultcode>soapenv:Client</faultcode>'
                            '<faultstring>%s</faultstring></soapenv:Fault></soapenv:Body></soapenv:Envelope>' % (SOAP11, escape(reason)))


def bcp(req):
    """The BCP service's delete on the SP endpoint: the prescription leaves the same store."""
    root = soap.parse(req.body)
    if sts.user_of(root) is None:
        return bcp_fault("Érvénytelen vagy hiányzó SAML tiket")
    if soap.operation(root) != "deletePrescriptionRequest":
        return bcp_fault("Ismeretlen művelet: " + soap.operation(root))
    rid = soap.text(soap.find(root, "EESZTID"), "id")
    with store.lock:
        if store.data["receptek"].pop(rid, None) is None:
            return bcp_fault("A megadott recept nem található (EESZT azonosító: %s)" % rid)
        store.save()
    return 200, soap.CT11, ('<soapenv:Envelope xmlns:soapenv="%s"><soapenv:Body><deletePrescriptionResponse xmlns="%s">'
                            '<EESZTID><id>%s</id></EESZTID><processedAt>%s</processedAt></deletePrescriptionResponse>'
                            '</soapenv:Body></soapenv:Envelope>' % (SOAP11, BCP_NS, rid, soap.now()))
