"""STAND-IN for the gift card server that Customer.processGift posts to (https, /cip_process_card.cgi).

It reads the <data> document that processGift builds and answers in the form ResultsFields.populateGiftResults
reads: response/row (balance, cardnumber, batch, giftcardtransaction, action, request) and, when it refuses,
error/errormsg as well. It keeps the balances of each merchant's gift cards: action 2 adds value (a new card
starts at 0), 4 answers the balance, 7 redeems up to the balance and 11 voids the add value or redeem that
uniquetransref names. Transaction numbers and the batch come from its own state.
"""
import itertools
import threading
import xml.etree.ElementTree as ET

ACTIONS = ("2", "4", "7", "11")

lock = threading.Lock()
balances = {}
transactions = {}
numbers = itertools.count(500001)
batch = {"id": 1}


def card_of(data):
    """The gift card number of a keyed number or of a track 2 swipe."""
    if ";" in data:
        data = data[data.index(";") + 1:].split("=")[0].split("?")[0]
    return data.strip()


def reply(card, balance, action, request, number="", error=""):
    doc = ET.Element("response")
    if error:
        ET.SubElement(ET.SubElement(doc, "error"), "errormsg").text = error
    row = ET.SubElement(doc, "row")
    for name, value in (("balance", "%.2f" % balance), ("cardnumber", card), ("batch", batch["id"]),
                        ("giftcardtransaction", number), ("action", action), ("request", "%.2f" % request)):
        ET.SubElement(row, name).text = str(value)
    return ET.tostring(doc, encoding="unicode")


def process(fields):
    action = fields.get("action", "")
    merchant = fields.get("merchantnumber", "")
    card = card_of(fields.get("cardnumber", ""))
    try:
        amount = round(float(fields.get("amount") or 0), 2)
    except ValueError:
        amount = -1
    original = None
    if action == "11":
        original = transactions.get(fields.get("uniquetransref", ""))
        if original is not None and original["merchant"] == merchant:
            card, amount = original["card"], original["amount"]
        else:
            original = None
    key = (merchant, card)
    balance = balances.get(key, 0.0)

    def refuse(message):
        return reply(card, balance, action, amount, error=message)

    if action not in ACTIONS:
        return refuse("INVALID ACTION " + action)
    if not merchant or not fields.get("password"):
        return refuse("INVALID MERCHANT")
    if action == "11":
        if original is None:
            return refuse("TRANSACTION NOT FOUND: " + fields.get("uniquetransref", ""))
        if original["voided"]:
            return refuse("TRANSACTION ALREADY VOIDED")
        change = -original["change"]
    else:
        if not card.isdigit():
            return refuse("INVALID CARD NUMBER")
        if action != "2" and key not in balances:
            return refuse("CARD NOT FOUND")
        if action != "4" and amount <= 0:
            return refuse("INVALID AMOUNT")
        change = {"2": amount, "4": 0.0, "7": -amount}[action]
    if balance + change < 0:
        return refuse("INSUFFICIENT FUNDS")

    balances[key] = balance = round(balance + change, 2)
    number = str(next(numbers))
    if original is not None:
        original["voided"] = True
    elif action != "4":
        transactions[number] = {"merchant": merchant, "card": card, "amount": amount, "change": change,
                                "voided": False}
    return reply(card, balance, action, amount if action != "4" else 0, number)


def handle(request):
    try:
        document = ET.fromstring(request.body)
    except ET.ParseError:
        return 400, "text/xml", reply("", 0, "", 0, error="INVALID REQUEST")
    fields = {child.tag: (child.text or "").strip() for child in document}
    with lock:
        return 200, "text/xml", process(fields)


def routes(args):
    return [(443, "POST", "/cip_process_card.cgi", handle)]
