"""EESZT SZR DokumentumService stand-in (dokumentumBekuldes): takes a document sent with an EESZT
SAML ticket, hands the infectious-disease report it carries (dokumentumTartalom, Base64) on to
NNK's report store (nnk.py), and keeps the document under a dokumentumId it issues, with a version
counted per kulsoAzonosito. Refusals come as EESZT's error block; the answer names the document in
EESZT's own spelling, ns5:dokumkentumAzonosito, which the connector reads.
"""
import base64

import nnk
import soap
import sts

NS = "http://eeszt.gov.hu/ns/szr/ws/DokumentumService/v1"
documents = soap.Store("szr")


def error(message, code):
    return 200, soap.CT12, soap.envelope(soap.eeszt_error(message, code))


def service(req):
    root = soap.parse(req.body)
    refused = sts.refused(root)
    if refused:
        return refused
    op = soap.operation(root)
    if op != "dokumentumBekuldes":
        return 500, soap.CT12, soap.fault("Sender", "Ismeretlen művelet: " + op)
    kulso = soap.text(root, "kulsoAzonosito")
    if kulso == "":
        return error("Hiányzó külső azonosító (kulsoAzonosito)", "SZR001")
    try:
        report = soap.parse(base64.b64decode(soap.text(root, "dokumentumTartalom"), validate=True))
    except Exception:
        return error("A dokumentum tartalma nem értelmezhető", "SZR002")
    rid, err = nnk.add_report(nnk.fields(soap.find(report, "jelentes")), "EESZT SZR: " + sts.user_of(root))
    if err:
        return error("NNK elutasította a jelentést: %s (%s)" % (err[1], err[0]), "SZR003")
    with documents.lock:
        verzio = 1 + sum(1 for d in documents.data.values() if d["kulsoAzonosito"] == kulso)
        did = soap.new_id()
        documents.data[did] = {"kulsoAzonosito": kulso, "verzio": verzio, "integrationId": soap.text(root, "integrationId"),
                               "felhasznalo": sts.user_of(root), "nnkJelentes": rid, "erkezett": soap.now()}
        documents.save()
    return 200, soap.CT12, soap.envelope(
        '<ns5:dokumentumBekuldesResponse xmlns:ns5="%s"><ns5:dokumkentumAzonosito><ns5:dokumentumId>%s</ns5:dokumentumId>'
        '<ns5:verzio>%d</ns5:verzio></ns5:dokumkentumAzonosito></ns5:dokumentumBekuldesResponse>' % (NS, did, verzio))
