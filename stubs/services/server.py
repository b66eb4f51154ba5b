#!/usr/bin/env python3
"""Stand-in for the outside services the connector calls at fixed https:// hosts: EESZT (sign-in
and the health services), NAV online invoice, NNK/OSZIR, MyMedio, the token server and the EESZT
news feed. One HTTPS server on 127.0.0.1 (ports 443 and 8443) answers them all, chosen by host and
path; each service keeps its own store (saved as JSON under .store/ for inspection).
Started by start.sh beside this file, which makes the certificates and points the host names here.
"""
import http.server
import os
import socketserver
import ssl
import sys
import threading
import traceback
from urllib.parse import urlsplit, parse_qs

HERE = os.path.dirname(os.path.abspath(__file__))
sys.path.insert(0, HERE)

import soap  # noqa: E402
import sts  # noqa: E402
import nav  # noqa: E402
import medio  # noqa: E402
import rss  # noqa: E402
import nnk  # noqa: E402
import szr  # noqa: E402
import rec  # noqa: E402
import kat  # noqa: E402
import ehr  # noqa: E402
import beu  # noqa: E402
import gyse  # noqa: E402


def eeszt(host):
    return host.endswith("eeszt.gov.hu")


def nav_host(host):
    return host.endswith("onlineszamla.nav.gov.hu")


# (host test, path prefix, handler); the first match answers.
ROUTES = [
    (eeszt, "/STS_OTP", sts.otp),
    (eeszt, "/STS_MOTP", sts.motp),
    (eeszt, "/STS_x509", sts.x509),
    (eeszt, "/sp_sso_backend/SamlEESZTService", sts.sp_sso),
    (nav_host, "/invoiceService/v3/tokenExchange", nav.tokenExchange),
    (nav_host, "/invoiceService/v3/manageInvoice", nav.manageInvoice),
    (nav_host, "/invoiceService/v3/queryTransactionStatus", nav.queryTransactionStatus),
    (nav_host, "/invoiceService/v2/queryInvoiceCheck", nav.queryInvoiceCheck),
    (lambda h: h == "nordebex.hu", "/sms/sms.php", medio.token),
    (lambda h: h == "app.kvery.io", "/query/api/", medio.api),
    (lambda h: h == "rss.office.eeszt.gov.hu", "/", rss.feed),
    (eeszt, "/SZR/DokumentumService", szr.service),
    (lambda h: h.endswith("antsz.hu"), "/AntszAuth/proxy", nnk.proxy),
    (eeszt, "/REC/Service", rec.service),
    (lambda h: h.endswith("sp-if.eeszt.gov.hu"), "/sp_recbcp/EReceptBcpService", rec.bcp),
    (eeszt, "/KAT/Public_v2", kat.v2),
    (eeszt, "/KAT/Public", kat.v1),
    (eeszt, "/EHR_v2", ehr.v2),
    (eeszt, "/BEU-EPU/Service", beu.service),
    (eeszt, "/EGYSE/SPService", gyse.sp),
    (eeszt, "/EGYSE/Service", gyse.core),
]


class Request:
    def __init__(self, handler, body):
        self.method = handler.command
        self.host = (handler.headers.get("Host") or "").split(":")[0].lower()
        url = urlsplit(handler.path)
        self.path = url.path
        self.query = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        self.headers = handler.headers
        self.body = body
        self.peer = handler.connection.getpeercert() if hasattr(handler.connection, "getpeercert") else None


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length) if length else b""
        req = Request(self, body)
        for host_test, prefix, handler in ROUTES:
            if host_test(req.host) and req.path.startswith(prefix):
                try:
                    status, ctype, out = handler(req)
                except Exception as e:
                    traceback.print_exc()
                    status, ctype, out = 500, soap.CT12, soap.fault("Server", str(e))
                break
        else:
            status, ctype, out = 404, "text/plain", "no such service: %s%s" % (req.host, req.path)
        data = out.encode("utf-8") if isinstance(out, str) else out
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    do_GET = do_POST = answer

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.headers.get("Host") if hasattr(self, "headers") and self.headers else "-", fmt % args))


class Server(socketserver.ThreadingMixIn, http.server.HTTPServer):
    daemon_threads = True
    allow_reuse_address = True


def serve(port, ctx):
    httpd = Server(("127.0.0.1", port), Handler)
    httpd.socket = ctx.wrap_socket(httpd.socket, server_side=True)
    httpd.serve_forever()


def main():
    certs = os.path.join(HERE, ".certs")
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(os.path.join(certs, "server.crt"), os.path.join(certs, "server.key"))
    # Clients may present a certificate (EESZT and NNK ask for one); it must come from the CA.
    ctx.verify_mode = ssl.CERT_OPTIONAL
    ctx.load_verify_locations(os.path.join(HERE, "ca", "ca.crt"))
    ports = [int(p) for p in (sys.argv[1:] or ["443", "8443"])]
    for port in ports[1:]:
        threading.Thread(target=serve, args=(port, ctx), daemon=True).start()
    serve(ports[0], ctx)


if __name__ == "__main__":
    main()
