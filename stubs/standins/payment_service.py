"""STAND-IN for the payment service layer that PaymentServiceLayer talks to (http, port 80), as
psl.payments.example and psl-staging.payments.example: each host keeps its own transactions.

POST /PaymentTransaction reads the PaymentTransaction JSON (as JavaScriptSerializer writes it) and answers the
TransactionResult that the library reads (ResultStatus, ResultMessage, AmountApproved). A card is approved when
its number passes the Luhn check and its expiry date (CardExpiration YYYYMM, else the track 2 date) has not
passed; FSA amounts (Rx, Clinical, Dental, Vision, Copay) must fit in HealthCareAmount and that in the Amount.
The Commands: ...Sale, CreditAuthorization, Refund (of the sale that UniqueTransRef names, else to the card),
Completion (of the authorization that UniqueTransRef names, else a force with its AuthCode) and Void (of the
transaction that UniqueTransRef names). The message carries the reference of the new transaction.
GET /CardType/{first six} answers the card type of that prefix ({"CardType": ...}), 404 when it knows none.
"""
import itertools
import json
import threading
from decimal import Decimal

from local_processor import card_type as card_type_of, expired, luhn

CARD_NAMES = {"VI": "Visa", "MC": "MasterCard", "AX": "American Express", "DS": "Discover"}
FSA_PARTS = ("RxAmount", "ClinicalAmount", "DentalAmount", "VisionAmount", "CopayAmount")

lock = threading.Lock()
by_host = {}
references = itertools.count(300001)


def result(ok, message, amount=Decimal(0)):
    return json.dumps({"ResultStatus": ok, "ResultMessage": message, "AmountApproved": "%.2f" % amount})


def card_of(data):
    """The account number and YYYYMM expiry of the keyed or swiped card."""
    data = data or {}
    track2 = data.get("Track2") or ""
    account = data.get("CardNumber") or track2.partition("=")[0]
    expiry = data.get("CardExpiration") or ""
    if not expiry and "=" in track2:
        expiry = "20" + track2.partition("=")[2][:4]
    return account, expiry


def card_error(data):
    account, expiry = card_of(data)
    if not account.isdigit() or not luhn(account):
        return "DECLINED: INVALID CARD NUMBER"
    if len(expiry) != 6 or expired(expiry[4:] + expiry[2:4]):
        return "DECLINED: CARD EXPIRED"
    return ""


def transaction(state, t):
    command = t.get("Command") or ""
    amount = Decimal(str((t.get("Details") or {}).get("Amount") or 0))
    health = Decimal(str(t.get("HealthCareAmount") or 0))
    ref = t.get("UniqueTransRef") or ""
    original = state.get(ref)
    if not t.get("ComputerId"):
        return result(False, "DECLINED: COMPUTER NOT REGISTERED")
    if sum(Decimal(str(t.get(name) or 0)) for name in FSA_PARTS) > health or health > amount:
        return result(False, "DECLINED: FSA AMOUNTS EXCEED HEALTHCARE AMOUNT")

    if command == "Void" or (ref and command in ("Refund", "Completion")):
        wanted = {"Void": ("sale", "auth", "refund"), "Refund": ("sale",), "Completion": ("auth",)}[command]
        if original is None or original["kind"] not in wanted:
            return result(False, "TRANSACTION NOT FOUND: " + ref)
        if original["voided"]:
            return result(False, "TRANSACTION ALREADY VOIDED")
        if command == "Refund" and amount > original["amount"]:
            return result(False, "DECLINED: REFUND EXCEEDS ORIGINAL AMOUNT")
        if command == "Void":
            original["voided"] = True
            amount = original["amount"]
    else:
        error = card_error(t.get("CreditCardData"))
        if command == "Completion" and not t.get("AuthCode"):
            error = "DECLINED: AUTHORIZATION CODE REQUIRED"
        if not (command.endswith("Sale") or command in ("CreditAuthorization", "Refund", "Completion")):
            error = "UNSUPPORTED COMMAND " + command
        if error:
            return result(False, error)
    if amount <= 0 and command != "Void":
        return result(False, "DECLINED: INVALID AMOUNT")

    reference = str(next(references))
    kind = {"CreditAuthorization": "auth", "Refund": "refund", "Void": "void"}.get(command, "sale")
    state[reference] = {"kind": kind, "amount": amount, "voided": False}
    word = {"CreditAuthorization": "AUTHORIZED", "Refund": "REFUNDED", "Void": "VOIDED", "Completion": "COMPLETED"}
    return result(True, "%s %s" % (word.get(command, "APPROVED"), reference), amount)


def authorized(handler):
    def handle(request):
        if not request.headers.get("apikey"):
            return 401, "application/json", result(False, "API KEY REQUIRED")
        return handler(request)
    return handle


@authorized
def payment_transaction(request):
    try:
        t = json.loads(request.text())["Transaction"]
    except (ValueError, KeyError, TypeError):
        return 400, "application/json", result(False, "INVALID REQUEST")
    host = (request.headers.get("Host") or "").split(":")[0].lower()
    with lock:
        return 200, "application/json", transaction(by_host.setdefault(host, {}), t)


@authorized
def card_type(request):
    six = request.match.group(1)
    found = CARD_NAMES.get(card_type_of(six))
    if found is None:
        return 404, "application/json", json.dumps({"ResponseStatus": {"Message": "UNKNOWN CARD TYPE " + six}})
    return 200, "application/json", json.dumps({"CardType": found})


def routes(args):
    return [(80, "POST", "/PaymentTransaction", payment_transaction),
            (80, "GET", r"/CardType/(\d{6})", card_type)]
