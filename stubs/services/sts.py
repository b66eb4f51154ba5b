"""EESZT sign-in (STS) stand-in: issues a SAML assertion naming the user it is asked about, for the
one-time code, mobile token, SP SSO and X.509 requests; an empty one-time code or token is refused.
Assertions it issued are remembered, so the other services can tell who calls them."""
import subprocess
from xml.sax.saxutils import escape

import soap

issued = soap.Store("sts")


def assertion(user):
    aid = "_" + soap.new_id()
    xml = ('<saml:Assertion xmlns:saml="%s" ID="%s" IssueInstant="%s" Version="2.0">'
           '<saml:Issuer>EESZT STS</saml:Issuer>'
           '<saml:Subject><saml:NameID>%s</saml:NameID></saml:Subject>'
           '<saml:Conditions NotBefore="%s" NotOnOrAfter="%s"/>'
           '</saml:Assertion>') % (soap.SAML, aid, soap.now(), escape(user), soap.now(), soap.now(8 * 3600))
    with issued.lock:
        issued.data[aid] = {"user": user, "issued": soap.now()}
        issued.save()
    return xml


def user_of(root):
    """The user named by the SAML assertion in a request's header, or None if it is not one of ours."""
    a = None
    for el in root.iter():
        if soap.local(el.tag) == "Assertion":
            a = el
            break
    if a is None or a.get("ID") not in issued.data:
        return None
    return issued.data[a.get("ID")]["user"]


def rstr(user):
    return soap.envelope('<wst:RequestSecurityTokenResponseCollection xmlns:wst="http://docs.oasis-open.org/ws-sx/ws-trust/200512">'
                         '<wst:RequestSecurityTokenResponse><wst:RequestedSecurityToken>%s</wst:RequestedSecurityToken>'
                         '</wst:RequestSecurityTokenResponse></wst:RequestSecurityTokenResponseCollection>' % assertion(user))


def refuse(reason):
    return 500, soap.CT12, soap.fault("Sender", reason)


def otp(req):
    root = soap.parse(req.body)
    user, pw, code = soap.text(root, "Username"), soap.text(root, "Password"), soap.text(root, "OTP")
    if user == "" or pw == "":
        return refuse("Hiányzó felhasználónév vagy jelszó")
    if code == "":
        return refuse("Hiányzó egyszer használatos jelszó (OTP)")
    return 200, soap.CT12, rstr(user)


def motp(req):
    root = soap.parse(req.body)
    user, code = soap.text(root, "Username"), soap.text(root, "MOTP")
    if user == "":
        return refuse("Hiányzó felhasználónév")
    if code == "":
        return refuse("Hiányzó mobil token")
    return 200, soap.CT12, rstr(user)


def sp_sso(req):
    root = soap.parse(req.body)
    user, code = soap.text(root, "username"), soap.text(root, "otp")
    if user == "" or code == "":
        return 500, soap.CT12, soap.envelope('<SamlFault>Hiányzó felhasználónév vagy mobil token</SamlFault>')
    return 200, soap.CT12, soap.envelope(assertion(user))


def x509(req):
    root = soap.parse(req.body)
    token = soap.text(root, "BinarySecurityToken")
    if token == "" or soap.find(root, "SignatureValue") is None:
        return refuse("Hiányzó aláírás vagy X.509 tanúsítvány")
    pem = "-----BEGIN CERTIFICATE-----\n%s\n-----END CERTIFICATE-----\n" % token
    subject = subprocess.run(["openssl", "x509", "-noout", "-subject", "-nameopt", "multiline"], input=pem.encode(),
                             capture_output=True).stdout.decode()
    cn = [l.split("=", 1)[1].strip() for l in subject.splitlines() if l.strip().startswith("commonName")]
    if not cn:
        return refuse("Érvénytelen X.509 tanúsítvány")
    return 200, soap.CT12, rstr(cn[0])


def refused(root):
    """None when the request carries an assertion this STS issued, else EESZT's answer refusing it."""
    if user_of(root) is not None:
        return None
    return 200, soap.CT12, soap.envelope(soap.eeszt_error("Érvénytelen vagy hiányzó SAML tiket", "AUTH001"))
