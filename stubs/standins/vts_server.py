"""STAND-IN for the VTS registration and version server (http on 8812, and https on 443 as vts.example).

Locations come from data/locations.json beside it (with the device images each holds, base64 PNGs); the
computers it registers and the tracking documents it receives are kept in memory.
  POST vts/Computer                  registers a computer (JSON LocationId, ComputerName) for any location id,
                                     named from the data file where it knows it; answers it with its new id
  GET  vts/Location/{id}             the location, as {"Location": {...}}
  GET  vts/DeviceSettings/{loc}/{device}  {"Image": base64 PNG of that device at that location, or null}
  POST computersoap.asmx             SOAP 1.1 (namespace http://tempuri.org/): GetLocationByMid,
                                     GetLocationBySourceKey, CreateComputer
  POST vts_process_version.cgi       records a tracking document (command track) and answers a Document
"""
import datetime
import hashlib
import itertools
import json
import os
import threading
import uuid
import xml.etree.ElementTree as ET
from urllib.parse import unquote
from xml.sax.saxutils import escape

from netjson import read, to_json

LOCATIONS = json.load(open(os.path.join(os.path.dirname(__file__), "data", "locations.json")))
SOAP = "http://schemas.xmlsoap.org/soap/envelope/"
TEMPURI = "http://tempuri.org/"

lock = threading.Lock()
computers = {}
tracked = {}
computer_keys = itertools.count(1)


def find_location(field, value):
    return next((loc for loc in LOCATIONS if value and loc[field] == value), None)


def location_view(loc):
    """The location as the library's Location class holds it, in that class's member order."""
    with lock:
        total = sum(1 for c in computers.values() if c["LocationId"] == loc["LocationId"])
    view = {k: loc[k] for k in ("LocationKey", "LocationId", "LocationName", "MerchantId")}
    view["MerchantIdSHA512"] = hashlib.sha512(loc["MerchantId"].encode()).hexdigest().upper()
    view.update(CompanyId=loc["CompanyId"], LocationContact=loc["LocationContact"], TotalComputers=total,
                CompanyName=loc["CompanyName"])
    view.update({k: loc[k] for k in ("Address1", "Address2", "City", "State", "Zip")})
    view["MerchantIdLast"] = loc["MerchantId"][-4:]
    return view


def register(location_id, name):
    if not location_id or not name:
        return None
    loc = find_location("LocationId", location_id) or {}
    now = datetime.datetime.utcnow().replace(microsecond=0)
    with lock:
        computer = {"ComputerKey": next(computer_keys), "ComputerId": str(uuid.uuid4()).upper(), "ComputerName": name,
                    "LocationKey": loc.get("LocationKey", 0), "LocationId": location_id,
                    "LocationName": loc.get("LocationName"), "CompanyId": loc.get("CompanyId", 0),
                    "CompanyName": loc.get("CompanyName"), "CreatedOn": now, "UpdatedOn": now,
                    "Active": True, "Deleted": False}
        computers[computer["ComputerId"]] = computer
    return computer


def json_answer(status, value):
    return status, "application/json", to_json(value)


def register_json(request):
    doc = read(request)
    computer = register(doc.get("LocationId"), doc.get("ComputerName")) if isinstance(doc, dict) else None
    if computer is None:
        return json_answer(400, {"Error": "LocationId and ComputerName are required"})
    return json_answer(200, computer)


def location_json(request):
    loc = find_location("LocationId", unquote(request.match.group(1)))
    if loc is None:
        return json_answer(404, {"Error": "no such location"})
    return json_answer(200, {"Location": location_view(loc)})


def device_settings(request):
    loc = find_location("LocationId", unquote(request.match.group(1)))
    if loc is None:
        return json_answer(404, {"Error": "no such location"})
    images = {k.lower(): v for k, v in loc["DeviceImages"].items()}
    return json_answer(200, {"Image": images.get(request.match.group(2).lower())})


def xml_value(value):
    if isinstance(value, bool):
        return "true" if value else "false"
    if isinstance(value, datetime.datetime):
        return value.isoformat() + "Z"
    return escape(str(value))


def envelope(inner, status=200):
    return status, "text/xml; charset=utf-8", (
        '<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="%s" '
        'xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xmlns:xsd="http://www.w3.org/2001/XMLSchema">'
        '<soap:Body>%s</soap:Body></soap:Envelope>' % (SOAP, inner))


def soap_fault(message):
    return envelope("<soap:Fault><faultcode>soap:Client</faultcode><faultstring>%s</faultstring></soap:Fault>"
                    % escape(message), 500)


def soap(request):
    try:
        body = ET.fromstring(request.body).find("{%s}Body" % SOAP)
        call = body[0]
    except (ET.ParseError, TypeError, IndexError):
        return soap_fault("invalid SOAP request")
    if not call.tag.startswith("{%s}" % TEMPURI):
        return soap_fault("unknown namespace")
    op = call.tag[len(TEMPURI) + 2:]
    args = {child.tag.split("}")[-1]: child.text or "" for child in call}
    if op == "GetLocationByMid":
        loc = find_location("MerchantId", args.get("mid"))
        result = location_view(loc) if loc else None
    elif op == "GetLocationBySourceKey":
        loc = find_location("SourceKey", args.get("sourceKey"))
        result = location_view(loc) if loc else None
    elif op == "CreateComputer":
        result = register(args.get("locationId"), args.get("computerName"))
    else:
        return soap_fault("unknown operation " + op)
    fields = "" if result is None else "<%sResult>%s</%sResult>" % (op, "".join(
        "<%s>%s</%s>" % (k, xml_value(v), k) for k, v in result.items() if v is not None), op)
    return envelope('<%sResponse xmlns="%s">%s</%sResponse>' % (op, TEMPURI, fields, op))


def track(request):
    try:
        doc = ET.fromstring(request.body)
    except ET.ParseError:
        doc = None
    server = doc.find("server") if doc is not None and doc.findtext("command") == "track" else None
    uid = server.findtext("serveruid", "") if server is not None else ""
    if not uid:
        return 400, "text/xml", '<Document><errormsg Result="not a tracking document"/></Document>'
    record = {child.tag: child.text or "" for child in server if len(child) == 0}
    record["software"] = [{f.tag: f.text or "" for f in s} for s in server.iter("software")]
    with lock:
        record["received"] = tracked.get(uid, {}).get("received", 0) + 1
        tracked[uid] = record
    return 200, "text/xml", ("<Document><command>track</command><serveruid>%s</serveruid><version>%s</version>"
                             "<received>%d</received></Document>"
                             % (escape(uid), escape(record.get("version", "")), record["received"]))


def routes(args):
    api = [("POST", "/vts/Computer", register_json), ("GET", "/vts/Location/([^/]+)", location_json),
           ("GET", "/vts/DeviceSettings/([^/]+)/([^/]+)", device_settings), ("POST", "/computersoap.asmx", soap)]
    return [(port, method, path, fn) for port in (8812, 443) for method, path, fn in api] + [
        (443, "POST", "/vts_process_version.cgi", track)]
