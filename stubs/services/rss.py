"""EESZT news feed stand-in (rss.office.eeszt.gov.hu): serves the live (/rss/eeszt) and the test
(/teszt/rss/eeszt) feed as RSS 2.0 with content:encoded, dc:creator and dc:date. The news items are
what EESZT itself publishes, so they are read from data/rss.xml on every request; the feed lists
them newest first and states when it was built."""
import os
import xml.etree.ElementTree as ET
from datetime import datetime, timezone
from email.utils import format_datetime, parsedate_to_datetime

import soap

DATA = os.path.join(os.path.dirname(os.path.abspath(__file__)), "data", "rss.xml")
FEEDS = {"/rss/eeszt": "", "/teszt/rss/eeszt": " (teszt)"}
NS = {"content": "http://purl.org/rss/1.0/modules/content/", "dc": "http://purl.org/dc/elements/1.1/"}
for prefix, uri in NS.items():
    ET.register_namespace(prefix, uri)

served = soap.Store("rss")


def published(item):
    try:
        return parsedate_to_datetime(item.findtext("pubDate"))
    except (TypeError, ValueError):
        return datetime.min.replace(tzinfo=timezone.utc)


def feed(req):
    path = req.path.rstrip("/")
    if path not in FEEDS or req.method != "GET":
        return 404, "text/plain; charset=utf-8", "Nincs ilyen hírcsatorna: " + req.path
    root = ET.parse(DATA).getroot()
    channel = root.find("channel")
    items = channel.findall("item")
    for item in items:
        channel.remove(item)
    channel.find("title").text += FEEDS[path]
    build = channel.find("lastBuildDate")
    if build is None:
        build = ET.SubElement(channel, "lastBuildDate")
    build.text = format_datetime(datetime.now(timezone.utc), usegmt=True)
    channel.extend(sorted(items, key=published, reverse=True))
    with served.lock:
        served.data[path] = {"served": served.data.get(path, {}).get("served", 0) + 1, "items": len(items),
                             "last": soap.now()}
        served.save()
    return 200, "application/rss+xml; charset=utf-8", ET.tostring(root, encoding="utf-8", xml_declaration=True)
