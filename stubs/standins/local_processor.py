"""STAND-IN for the local payment server (the "Local Server" processor) that EasyIntegrator.GetRequest posts to.

It reads the Document/Params that the library sends and answers in the form ResultsFields.setResult reads.
A card is approved when its number passes the Luhn check and its expiry date has not passed; a void or a
return finds the transaction that its UniqueTransRef names; a report (Command Report) lists the open batch
(CB True) or the transactions between DateTimeStart and DateTimeEnd (TransHistory True). Approval numbers,
request ids and the batch come from its own state; the merchant's License fields from data/license.json.
"""
import datetime
import itertools
import json
import os
import threading
import xml.etree.ElementTree as ET

LICENSE = json.load(open(os.path.join(os.path.dirname(__file__), "data", "license.json")))
CODES = {"Sale": "1", "Return": "2", "Void": "3", "CreditAuth": "4", "CreditForce": "5", "CreditAddTip": "6"}

lock = threading.Lock()
transactions = {}
request_ids = itertools.count(700001)
approvals = itertools.count(10001)
batch = {"id": 1}


def luhn(number):
    total = 0
    for i, ch in enumerate(reversed(number)):
        d = int(ch) * (2 if i % 2 else 1)
        total += d - 9 if d > 9 else d
    return total % 10 == 0


def card_of(params):
    """The account number and MMYY expiry of a keyed account or of a track 1 / track 2 swipe."""
    data = params.get("AccountData", "")
    expiry = params.get("AccountExpDate", "")
    if ";" in data:
        track2 = data[data.index(";") + 1:]
        account, _, rest = track2.partition("=")
        expiry = expiry or rest[2:4] + rest[0:2]
    elif data.startswith("%"):
        account, _, rest = data[2:].partition("^")
        rest = rest.partition("^")[2]
        expiry = expiry or rest[2:4] + rest[0:2]
    else:
        account = data
    return "".join(c for c in account if c.isdigit()), expiry


def card_type(account):
    if account.startswith("4"):
        return "VI"
    if account[:2] in ("51", "52", "53", "54", "55") or "2221" <= account[:4] <= "2720":
        return "MC"
    if account[:2] in ("34", "37"):
        return "AX"
    if account.startswith("6011") or account.startswith("65"):
        return "DS"
    return "OT"


def expired(mmyy):
    if len(mmyy) != 4 or not mmyy.isdigit() or not 1 <= int(mmyy[:2]) <= 12:
        return True
    year, month = 2000 + int(mmyy[2:]), int(mmyy[:2])
    first_of_next = datetime.date(year + month // 12, month % 12 + 1, 1)
    return first_of_next <= datetime.date.today()


def masked(account):
    return account[:6] + "*" * (len(account) - 10) + account[-4:] if len(account) > 10 else account


def reply(fields, status_ok):
    doc = ET.Element("Document")
    ET.SubElement(doc, "RESULT_STATUS").text = "0" if status_ok else "1"
    for name, value in fields.items():
        ET.SubElement(doc, name).text = str(value)
    ET.SubElement(doc, "MERCHANT_NUMBER").text = LICENSE["MerchantNumber"]
    ET.SubElement(doc, "License", {k: v for k, v in LICENSE.items()})
    return ET.tostring(doc, encoding="unicode")


def decline(message):
    return reply({"RESULT_MESSAGE": message}, False)


def transaction(params):
    trans_type = params.get("TransactionType", "")
    amount = float(params.get("AmountTotal") or 0)
    ref = params.get("UniqueTransRef", "")
    original = transactions.get(ref) if ref else None
    kind = "Void" if trans_type == "Void" else ("Return" if trans_type.endswith("Return") else
                                                ("Sale" if trans_type.endswith("Sale") else trans_type))
    if kind not in CODES:
        return decline("UNSUPPORTED TRANSACTION TYPE " + trans_type)
    if kind in ("Void", "CreditAddTip") or (kind in ("Return", "CreditForce") and ref):
        if original is None:
            return decline("TRANSACTION NOT FOUND: " + ref)
        if original["voided"]:
            return decline("TRANSACTION ALREADY VOIDED")
        account, expiry = original["account"], original["expiry"]
    else:
        account, expiry = card_of(params)
        if not account or not luhn(account):
            return decline("DECLINED: INVALID CARD NUMBER")
        if expired(expiry):
            return decline("DECLINED: CARD EXPIRED")
    if kind == "Return" and original is not None and amount > original["amount"]:
        return decline("DECLINED: RETURN EXCEEDS ORIGINAL AMOUNT")
    if amount <= 0 and kind not in ("Void", "CreditAddTip"):
        return decline("DECLINED: INVALID AMOUNT")

    if kind == "Void":
        original["voided"] = True
        amount = original["amount"]
    elif kind == "CreditAddTip":
        original["amount"] += float(params.get("AmountTip") or 0)
        amount = original["amount"]
    request_id = str(next(request_ids))
    approval = "%06d" % next(approvals)
    record = {"id": request_id, "type": trans_type, "amount": amount, "account": account, "expiry": expiry,
              "approval": approval, "batch": batch["id"], "voided": False,
              "time": datetime.datetime.now().replace(microsecond=0)}
    transactions[request_id] = record
    fields = {"RESULT_MESSAGE": "VOIDED" if kind == "Void" else "APPROVED " + approval,
              "APPROVAL_NUMBER": approval, "REQUEST_ID": request_id, "TRANSACTION_CODE": CODES[kind],
              "ACCOUNT_DATA_TRUNCATED": masked(account), "ACCOUNT_CARD_TYPE": card_type(account),
              "ACCOUNT_EXPIRATION_DATE": expiry, "AMOUNT_TOTAL": "%.2f" % amount,
              "BATCH_ID": batch["id"], "BATCH_NUMBER": "%04d" % batch["id"]}
    name = params.get("BillingName", "")
    if not name and params.get("AccountData", "").startswith("%"):
        name = params["AccountData"].split("^")[1].strip()
    if name:
        fields["BILLING_NAME"] = name
    if params.get("BillingZip") or params.get("BillingStreetAddress"):
        fields["AVS_RESPONSE_CODE"] = "U"
    cvv = params.get("CVVNumber", "")
    if cvv:
        fields["CVV_RESPONSE_CODE"] = "M" if cvv.isdigit() and len(cvv) == (4 if card_type(account) == "AX" else 3) else "N"
    return reply(fields, True)


def parse_date(text, end):
    text = text.strip()
    for fmt in ("%Y-%m-%d %H:%M:%S", "%m-%d-%Y", "%Y-%m-%d", "%m/%d/%Y"):
        try:
            value = datetime.datetime.strptime(text, fmt)
            return value + datetime.timedelta(days=1, seconds=-1) if end and len(fmt) <= 8 else value
        except ValueError:
            pass
    raise ValueError("invalid date " + text)


def report(params):
    rows = sorted(transactions.values(), key=lambda t: int(t["id"]))
    if params.get("CB", "").lower() == "true":
        rows = [t for t in rows if t["batch"] == batch["id"]]
    elif params.get("TransHistory", "").lower() == "true":
        try:
            start = parse_date(params.get("DateTimeStart", ""), False)
            end = parse_date(params.get("DateTimeEnd", ""), True)
        except ValueError as e:
            return decline(str(e).upper())
        rows = [t for t in rows if start <= t["time"] <= end]
    doc = ET.Element("Report", {"Count": str(len(rows))})
    for t in rows:
        ET.SubElement(doc, "Transaction", {
            "UniqueTransID": t["id"], "TransactionType": t["type"], "AmountTotal": "%.2f" % t["amount"],
            "MaskedAccount": masked(t["account"]), "ApprovalNumber": t["approval"], "Batch": str(t["batch"]),
            "Voided": str(t["voided"]), "DateTime": t["time"].strftime("%Y-%m-%d %H:%M:%S")})
    return ET.tostring(doc, encoding="unicode")


def handle(request):
    try:
        document = ET.fromstring(request.body)
    except ET.ParseError:
        return 400, "text/xml", decline("INVALID REQUEST")
    params = document.find("Params")
    params = dict(params.attrib) if params is not None else {}
    with lock:
        if document.get("Command") == "Report":
            return 200, "text/xml", report(params)
        return 200, "text/xml", transaction(params)


def routes(args):
    return [(args.local_port, "POST", "/.*", handle)]
