"""JSON as the library's .NET serializers read and write it (used by the STAND-INs tsl_server and vts_server):
datetimes travel as \\/Date(milliseconds since 1970 UTC)\\/ strings."""
import datetime
import json
import re

EPOCH = datetime.datetime(1970, 1, 1)


def to_json(value):
    def default(o):
        return "/Date(%d)/" % ((o - EPOCH).total_seconds() * 1000)
    return re.sub(r'"/Date\((-?\d+)\)/"', r'"\\/Date(\1)\\/"', json.dumps(value, default=default))


def from_date(text):
    m = re.fullmatch(r"/Date\((-?\d+)\)/", text or "")
    return EPOCH + datetime.timedelta(milliseconds=int(m.group(1))) if m else None


def read(request):
    try:
        return json.loads(request.text())
    except ValueError:
        return None
