"""STAND-IN for the TSL transaction reporting server that TSLClass talks to (http on 8811).

It keeps in memory what it is sent. Transaction/Begin opens a transaction and answers its new TransactionId
and ExternalTransactionId; TransactionResult and TransactionResults store the results of the TSLClass
documents they receive (under their TransactionId, or a new one); Transaction/Token answers the token info
of a stored transaction and GET Transaction/Token/{ref} its details, {ref} being its ExternalTransactionId,
its TransactionId or the processor's UniqueTransID. Locations/{id}/Reports/{name} builds the named
report (Transactions or Summary) of the location's stored results, as Text or Csv, between startDate and
endDate, which are compared with each result's local time (ComputerDateTime plus ComputerTimeZoneOffset).
Answers are JSON in the forms TSLClass reads (Success, StatusCode, Result; dates as \\/Date(ms)\\/).
"""
import datetime
import json
import threading
import uuid

from netjson import from_date, read, to_json

EMPTY_ID = str(uuid.UUID(int=0))
REPORTS = ("Transactions", "Summary")
FORMATS = ("Text", "Csv")

lock = threading.Lock()
transactions = {}


def answer(status, result, message=None):
    body = {"Success": status == 200, "Status": "OK" if status == 200 else "Error", "StatusCode": status,
            "Result": result}
    if message:
        body["Error"] = {"Message": message}
    return status, "application/json", to_json(body)


def web_error(message):
    """The WebResult form that TSLClass.GetReport reads for a report it can't build."""
    return 200, "application/json", json.dumps({"Success": False, "Error": {"Message": message}})


def begin(request):
    doc = read(request)
    if not isinstance(doc, dict):
        return answer(400, None, "invalid transaction")
    record = {"TransactionId": str(uuid.uuid4()), "ExternalTransactionId": uuid.uuid4().hex[:10].upper(),
              "InitialDate": datetime.datetime.utcnow().replace(microsecond=0),
              "CID": doc.get("CID"), "Processor": doc.get("Processor"), "result": None}
    with lock:
        transactions[record["TransactionId"]] = record
    return answer(200, {k: record[k] for k in ("TransactionId", "ExternalTransactionId", "InitialDate")})


def holds_result(doc):
    return isinstance(doc, dict) and isinstance(doc.get("resultsFields"), dict)


def store(doc):
    """Stores the results of a TSLClass document and answers its id."""
    tid = doc.get("TransactionId") or EMPTY_ID
    if tid == EMPTY_ID:
        tid = str(uuid.uuid4())
    record = transactions.setdefault(tid, {"TransactionId": tid, "CID": doc.get("CID"),
                                           "Processor": doc.get("Processor")})
    record["ExternalTransactionId"] = doc.get("ExternalTransactionId") or record.get("ExternalTransactionId")
    record["InitialDate"] = record.get("InitialDate") or from_date(doc.get("InitialDate"))
    record["result"] = doc
    return tid


def transaction_result(request):
    doc = read(request)
    if not holds_result(doc):
        return answer(400, None, "no transaction result")
    with lock:
        return answer(200, {"Id": store(doc)})


def transaction_results(request):
    doc = read(request)
    results = doc.get("TransactionResults") if isinstance(doc, dict) else None
    if not isinstance(results, list) or not all(holds_result(r) for r in results):
        return answer(400, False, "no transaction results")
    with lock:
        for result in results:
            store(result)
    return answer(200, True)


def find(ref):
    for record in transactions.values():
        fields = record["result"]["resultsFields"] if record.get("result") else {}
        if ref and ref in (record["TransactionId"], record.get("ExternalTransactionId"), fields.get("UniqueTransID")):
            return record, fields
    return None, None


def token(request):
    doc = read(request)
    ref = doc.get("TransactionId") if isinstance(doc, dict) else None
    with lock:
        record, fields = find(ref)
    if not record:
        return answer(404, None, "transaction not found: %s" % ref)
    return answer(200, {"TransactionId": record["TransactionId"], "UniqueTransRef": fields.get("UniqueTransID"),
                        "AccountExpiryDate": fields.get("AccountExpiryDate"), "CreationDate": record["InitialDate"]})


def details(request):
    with lock:
        record, fields = find(request.match.group(1))
    if not fields:
        return answer(404, None, "transaction not found: %s" % request.match.group(1))
    return answer(200, {k: fields.get(k) for k in ("UniqueTransID", "TransactionType", "AmountProcessed", "MaskedAccount")})


def parse_day(text, end):
    text = (text or "").strip()
    for fmt in ("%Y-%m-%d %H:%M:%S", "%Y-%m-%d %H:%M", "%m/%d/%Y %H:%M:%S", "%m/%d/%Y %H:%M", "%Y-%m-%d", "%m/%d/%Y"):
        try:
            value = datetime.datetime.strptime(text, fmt)
        except ValueError:
            continue
        return value + datetime.timedelta(days=1, seconds=-1) if end and "%H" not in fmt else value
    raise ValueError("Invalid date " + text)


def local_time(doc):
    utc = from_date(doc.get("ComputerDateTime")) or datetime.datetime.utcnow()
    return utc + datetime.timedelta(hours=doc.get("ComputerTimeZoneOffset") or 0)


def rows_of(location, query):
    rows = []
    for record in transactions.values():
        doc = record.get("result")
        if doc and doc["resultsFields"].get("LocationID") == location:
            f = doc["resultsFields"]
            rows.append([local_time(doc).strftime("%Y-%m-%d %H:%M:%S"), record.get("ExternalTransactionId") or "",
                         f.get("TransactionType") or "", f.get("AccountCardType") or "", f.get("MaskedAccount") or "",
                         "%.2f" % (f.get("AmountProcessed") or 0), f.get("ApprovalNumberResult") or "",
                         "Approved" if f.get("ResultStatus") else "Declined"])
    if "startDate" in query:
        start, end = parse_day(query["startDate"], False), parse_day(query.get("endDate"), True)
        rows = [r for r in rows if start <= datetime.datetime.strptime(r[0], "%Y-%m-%d %H:%M:%S") <= end]
    return sorted(rows)


def summary(rows):
    totals = {}
    for row in rows:
        if row[7] == "Approved":
            count, amount = totals.get(row[2], (0, 0.0))
            totals[row[2]] = (count + 1, amount + float(row[5]))
    return [[kind, str(count), "%.2f" % amount] for kind, (count, amount) in sorted(totals.items())]


def report(request):
    location, name = request.match.group(1), request.match.group(2)
    fmt = request.query.get("format", "Text")
    if name not in REPORTS:
        return web_error("Unknown report " + name)
    if fmt not in FORMATS:
        return web_error("Unknown format " + fmt)
    try:
        with lock:
            rows = rows_of(location, request.query)
    except ValueError as e:
        return web_error(str(e))
    if name == "Summary":
        header, rows = ["Type", "Count", "Total"], summary(rows)
    else:
        header = ["Date", "TransactionId", "Type", "Card", "Account", "Amount", "Approval", "Status"]
    if fmt == "Csv":
        return 200, "text/csv", "\r\n".join(",".join(r) for r in [header] + rows) + "\r\n"
    widths = [max(len(r[i]) for r in [header] + rows) for i in range(len(header))]
    lines = ["%s report of location %s" % (name, location)]
    lines += ["  ".join(c.ljust(w) for c, w in zip(r, widths)).rstrip() for r in [header] + rows]
    return 200, "text/plain", "\r\n".join(lines) + "\r\n"


def routes(args):
    return [(8811, "POST", "/Transaction/Begin", begin),
            (8811, "POST", "/TransactionResult", transaction_result),
            (8811, "POST", "/TransactionResults", transaction_results),
            (8811, "POST", "/Transaction/Token", token),
            (8811, "GET", "/Transaction/Token/([^/]+)", details),
            (8811, "GET", "/Locations/([^/]+)/Reports/([^/]+)", report)]
