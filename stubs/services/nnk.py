"""NNK (National Public Health Center) stand-in: the OSZIR epidemiology services behind the ÁNTSZ
authenticating proxy (https://testauth.antsz.hu:8443/AntszAuth/proxy?url=<service>), which lets in
only a caller that presents a client certificate from the CA it trusts. The SOAP operation comes
in the Operation header.
- FertozoJelentesService, addJelentesek: stores an infectious-disease report (jelentesTipusAzon 1)
  or de-report (2, which closes the open report of the same patient and disease) and answers with
  the id it issues. EESZT's SZR service (szr.py) hands its reports on to the same store.
- LeletService: addLeletek stores a microbiology result under its vizsgalat_azon;
  leletAllapotLekerdezes answers its state; leletekVisszavonasa withdraws it.
A refusal comes in NNK's shape: sikeresMuvelet false and a hiba block with hibaKod and hibaUzenet.
"""
from xml.sax.saxutils import escape

import soap

NS = "http://webservice.jarvany.oszir.antsz.hu/"
reports = soap.Store("nnk_jelentesek")
results = soap.Store("nnk_leletek")

REPORT_REQUIRED = ["tranzakcioID", "jelentesTipusAzon", "betegNev", "betegSzuletesiDatum", "betegsegBno",
                   "bejelentoOrvosAzon"]
RESULT_REQUIRED = ["vizsgalat_azon", "vizsgalo_labor_azon", "minta_sorszam", "korokozo_azon",
                   "lelet_kiadas_idopont"]


def fields(el):
    return {soap.local(c.tag): (c.text or "").strip() for c in el} if el is not None else {}


def caller_of(peer):
    for rdn in peer.get("subject", ()):
        for key, value in rdn:
            if key == "commonName":
                return value
    return ""


def answer(op, inner):
    return soap.envelope('<ns2:%sResponse xmlns:ns2="%s"><return>%s</return></ns2:%sResponse>' % (op, NS, inner, op))


def ok(op, **values):
    return answer(op, "<sikeresMuvelet>true</sikeresMuvelet>" + "".join(
        "<%s>%s</%s>" % (k, escape(str(v)), k) for k, v in values.items()))


def refusal(op, code, message):
    return answer(op, "<sikeresMuvelet>false</sikeresMuvelet><hiba><hibaKod>%s</hibaKod><hibaUzenet>%s</hibaUzenet></hiba>"
                  % (code, escape(message)))


def add_report(j, caller):
    """Stores one report or de-report. Returns (id, None), or (None, (hibaKod, hibaUzenet))."""
    missing = [k for k in REPORT_REQUIRED if not j.get(k)]
    kind = j.get("jelentesTipusAzon", "")
    if kind == "1" and not j.get("megbetegedesKezdete"):
        missing.append("megbetegedesKezdete")
    if kind == "2" and not j.get("megbetegedesKimenetele"):
        missing.append("megbetegedesKimenetele")
    if missing:
        return None, ("101", "Hiányzó kötelező adat: " + ", ".join(missing))
    if kind not in ("1", "2"):
        return None, ("104", "Ismeretlen jelentéstípus: " + kind)
    with reports.lock:
        if any(r["tranzakcioID"] == j["tranzakcioID"] for r in reports.data.values()):
            return None, ("102", "A tranzakció már feldolgozásra került: " + j["tranzakcioID"])
        closes = None
        if kind == "2":
            for rid, r in reports.data.items():
                if (r["jelentesTipusAzon"] == "1" and r["allapot"] == "BEJELENTVE" and r["betegsegBno"] == j["betegsegBno"]
                        and (r["betegTaj"], r["betegNev"]) == (j.get("betegTaj", ""), j["betegNev"])):
                    closes = rid
            if closes is None:
                return None, ("103", "Nincs kijelenthető bejelentés ehhez a beteghez és betegséghez")
            reports.data[closes]["allapot"] = "KIJELENTVE"
        rid = str(len(reports.data) + 1)
        reports.data[rid] = dict(j, allapot="BEJELENTVE" if kind == "1" else "KIJELENTES", kijelenti=closes,
                                 bekuldo=caller, erkezett=soap.now())
        reports.save()
    return rid, None


def add_jelentesek(root, caller):
    rid, err = add_report(fields(soap.find(root, "jelentes")), caller)
    if err:
        return refusal("addJelentesek", *err)
    return ok("addJelentesek", jelentesAzonosito=rid, tranzakcioID=reports.data[rid]["tranzakcioID"])


def add_leletek(root, caller):
    lelet = fields(soap.find(root, "lelet"))
    missing = [k for k in RESULT_REQUIRED if not lelet.get(k)]
    if not (lelet.get("beteg_taj") or lelet.get("beteg_anonim_azon")):
        missing.append("beteg_taj")
    if missing:
        return refusal("addLeletek", "201", "Hiányzó kötelező adat: " + ", ".join(missing))
    key = lelet["vizsgalat_azon"]
    with results.lock:
        if key in results.data:
            return refusal("addLeletek", "202", "A vizsgálat már be lett küldve: " + key)
        results.data[key] = dict(lelet, allapot="AKTIV", bekuldo=caller, erkezett=soap.now())
        results.save()
    return ok("addLeletek", vizsgalatAzon=key)


def stored_result(op, root):
    """The stored result a query or withdrawal names, or NNK's refusal as (None, answer)."""
    q = fields(soap.find(root, "lelet"))
    r = results.data.get(q.get("vizsgalatAzon", ""))
    if r is None:
        return None, refusal(op, "203", "Nincs ilyen vizsgálat: " + q.get("vizsgalatAzon", ""))
    if (r["minta_sorszam"], r["vizsgalo_labor_azon"]) != (q.get("mintaSorszam", ""), q.get("vizsgaloLaborAzon", "")):
        return None, refusal(op, "205", "A minta sorszáma vagy a vizsgáló labor nem egyezik a beküldött lelettel")
    return r, None


def allapot(root):
    r, err = stored_result("leletAllapotLekerdezes", root)
    if err:
        return err
    return ok("leletAllapotLekerdezes", vizsgalatAzon=r["vizsgalat_azon"], allapot=r["allapot"],
              sikeresVisszavonas="true" if r["allapot"] == "VISSZAVONT" else "false")


def visszavonas(root):
    op = "leletekVisszavonasa"
    with results.lock:
        r, err = stored_result(op, root)
        if err:
            return err
        if r["allapot"] == "VISSZAVONT":
            return refusal(op, "204", "A lelet már visszavonásra került (%s)" % r["visszavonva"])
        r["allapot"], r["visszavonva"] = "VISSZAVONT", soap.now()
        results.save()
    return ok(op, vizsgalatAzon=r["vizsgalat_azon"], sikeresVisszavonas="true")


SERVICES = {
    ("FertozoJelentesService", "addJelentesek"): add_jelentesek,
    ("LeletService", "addLeletek"): add_leletek,
    ("LeletService", "leletAllapotLekerdezes"): lambda root, caller: allapot(root),
    ("LeletService", "leletekVisszavonasa"): lambda root, caller: visszavonas(root),
}


def proxy(req):
    if not req.peer:
        return 403, "text/plain; charset=utf-8", "AntszAuth: hiányzó vagy érvénytelen kliens tanúsítvány"
    root = soap.parse(req.body)
    service = req.query.get("url", "").rstrip("/").rsplit("/", 1)[-1]
    op = req.headers.get("Operation") or soap.operation(root)
    handler = SERVICES.get((service, op))
    if handler is None:
        return 500, soap.CT12, soap.fault("Sender", "Ismeretlen szolgáltatás vagy művelet: %s %s" % (service, op))
    return 200, soap.CT12, handler(root, caller_of(req.peer))
