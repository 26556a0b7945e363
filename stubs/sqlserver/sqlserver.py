# Stand-in for SQL Server (Backup Exec's database instance), which cannot run here. It speaks
# just enough of the TDS 7.4 wire protocol for Mono's SqlClient, on 127.0.0.1 only: the SQL
# Server Browser on UDP 1434 (the named instance's TCP port), PRELOGIN without encryption,
# LOGIN7 with SQL authentication checked against the data file, and SQL batches or
# sp_executesql calls run for real on an SQLite database built from that file, rows going back
# as int, nvarchar and datetime columns. The data file is named by the environment variable
# SQLSERVER_DATA (JSON):
#   {"instance": "BKUPEXEC", "database": "BEDB", "logins": {"user": "password"},
#    "tables": {"name": {"columns": ["A", ...], "rows": [[1, "text", "2025-12-01 22:00:00"], ...]}}}
# Datetimes are "YYYY-MM-DD HH:MM:SS" text. It goes to the background once it listens.
import datetime
import json
import os
import re
import socket
import sqlite3
import struct
import threading

HOST = "127.0.0.1"
TCP_PORT = 1433
BROWSER_PORT = 1434
DATETIME = re.compile(r"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}(\.\d+)?$")
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])


def b_varchar(text):
    data = text.encode("utf-16-le")
    return bytes([len(text)]) + data


def us_varchar(text):
    return struct.pack("<H", len(text)) + text.encode("utf-16-le")


def token(kind, body):
    return bytes([kind]) + struct.pack("<H", len(body)) + body


def done(status, count=0, command=0):
    return bytes([0xFD]) + struct.pack("<HHQ", status, command, count)


def error(number, severity, message):
    body = struct.pack("<iBB", number, 1, severity) + us_varchar(message) + b_varchar("ASSETSQL") + b_varchar("") + struct.pack("<i", 1)
    return token(0xAA, body)


def env_change(kind, new, old):
    return token(0xE3, bytes([kind]) + new + old)


class Connection:
    def __init__(self, sock, data):
        self.sock = sock
        self.data = data
        self.packet_size = 4096
        self.db = None

    def read_exactly(self, count):
        buffer = b""
        while len(buffer) < count:
            chunk = self.sock.recv(count - len(buffer))
            if not chunk:
                raise EOFError()
            buffer += chunk
        return buffer

    def read_message(self):
        payload = b""
        while True:
            kind, status, length = struct.unpack(">BBH", self.read_exactly(4))
            self.read_exactly(4)
            payload += self.read_exactly(length - 8)
            if status & 0x01:
                return kind, payload

    def send(self, kind, payload):
        size = self.packet_size - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b""]
        for number, chunk in enumerate(chunks):
            status = 0x01 if number == len(chunks) - 1 else 0x00
            self.sock.sendall(struct.pack(">BBHHBB", kind, status, len(chunk) + 8, 0, (number + 1) % 256, 0) + chunk)

    def serve(self):
        try:
            while True:
                kind, payload = self.read_message()
                if kind == 0x12:
                    self.send(0x04, self.prelogin())
                elif kind == 0x10:
                    answer, accepted = self.login(payload)
                    self.send(0x04, answer)
                    if not accepted:
                        return
                elif kind == 0x01:
                    headers = struct.unpack("<I", payload[:4])[0]
                    self.send(0x04, self.run(payload[headers:].decode("utf-16-le"), {}))
                elif kind == 0x03:
                    self.send(0x04, self.rpc(payload))
                elif kind == 0x06:
                    self.send(0x04, done(0x0020))
        except (EOFError, ConnectionError):
            pass
        finally:
            self.sock.close()

    def prelogin(self):
        # VERSION 15.0.2000, ENCRYPTION not supported, INSTOPT, THREADID, MARS off.
        options = [(0x00, bytes([15, 0, 0x07, 0xD0, 0, 0])), (0x01, b"\x02"), (0x02, b"\x00"), (0x03, b""), (0x04, b"\x00")]
        offset = len(options) * 5 + 1
        header = b""
        body = b""
        for option, value in options:
            header += struct.pack(">BHH", option, offset + len(body), len(value))
            body += value
        return header + b"\xFF" + body

    def login(self, payload):
        def field(position):
            offset, length = struct.unpack("<HH", payload[position:position + 4])
            return payload[offset:offset + length * 2]
        self.packet_size = struct.unpack("<I", payload[8:12])[0]
        user = field(40).decode("utf-16-le")
        password = bytes(((b ^ 0xA5) >> 4) | (((b ^ 0xA5) & 0x0F) << 4) for b in field(44)).decode("utf-16-le")
        database = field(68).decode("utf-16-le") or self.data["database"]
        if self.data["logins"].get(user) != password:
            return error(18456, 14, "Login failed for user '%s'." % user) + done(0x0002), False
        if database.lower() != self.data["database"].lower():
            return error(4060, 11, "Cannot open database \"%s\" requested by the login. The login failed." % database) + done(0x0002), False
        self.db = sqlite3.connect(":memory:")
        for name, table in self.data["tables"].items():
            self.db.execute("CREATE TABLE \"%s\" (%s)" % (name, ", ".join("\"%s\"" % column for column in table["columns"])))
            self.db.executemany("INSERT INTO \"%s\" VALUES (%s)" % (name, ", ".join("?" * len(table["columns"]))), table["rows"])
        size = b_varchar(str(self.packet_size))
        answer = env_change(1, b_varchar(database), b_varchar("master"))
        answer += env_change(7, bytes([5]) + COLLATION, b"\x00")
        answer += env_change(4, size, size)
        answer += token(0xAD, b"\x01" + bytes([0x74, 0, 0, 0x04]) + b_varchar("Microsoft SQL Server") + bytes([15, 0, 0x07, 0xD0]))
        return answer + done(0x0000), True

    def rpc(self, payload):
        # sp_executesql (procedure id 10): the statement, the parameter list, then the values.
        position = struct.unpack("<I", payload[:4])[0]
        name_length = struct.unpack("<H", payload[position:position + 2])[0]
        position += 2 + (2 if name_length == 0xFFFF else name_length * 2) + 2
        values = []
        while position < len(payload):
            name_length = payload[position]
            name = payload[position + 1:position + 1 + name_length * 2].decode("utf-16-le")
            position += 1 + name_length * 2 + 1
            kind = payload[position]
            if kind == 0x26:
                length = payload[position + 2]
                raw = payload[position + 3:position + 3 + length]
                value = int.from_bytes(raw, "little", signed=True) if length else None
                position += 3 + length
            elif kind == 0xE7:
                maximum = struct.unpack("<H", payload[position + 1:position + 3])[0]
                position += 8
                if maximum == 0xFFFF:
                    total = struct.unpack("<Q", payload[position:position + 8])[0]
                    position += 8
                    raw = b""
                    while total != 0xFFFFFFFFFFFFFFFF:
                        chunk = struct.unpack("<I", payload[position:position + 4])[0]
                        raw += payload[position + 4:position + 4 + chunk]
                        position += 4 + chunk
                        if chunk == 0:
                            break
                    value = None if total == 0xFFFFFFFFFFFFFFFF else raw.decode("utf-16-le")
                else:
                    length = struct.unpack("<H", payload[position:position + 2])[0]
                    value = None if length == 0xFFFF else payload[position + 2:position + 2 + length].decode("utf-16-le")
                    position += 2 + (0 if length == 0xFFFF else length)
            else:
                return error(8016, 16, "The stand-in reads nvarchar and int parameters only.") + done(0x0002)
            values.append((name.lstrip("@"), value))
        return self.run(values[0][1], dict(values[2:]))

    def run(self, sql, parameters):
        try:
            cursor = self.db.execute(sql, parameters)
            rows = cursor.fetchall()
        except (sqlite3.Error, ValueError) as e:
            return error(102, 15, str(e)) + done(0x0002)
        if cursor.description is None:
            return done(0x0010, max(cursor.rowcount, 0))
        columns = []
        for index, description in enumerate(cursor.description):
            values = [row[index] for row in rows if row[index] is not None]
            if values and all(isinstance(v, int) for v in values):
                columns.append("int" if all(-2 ** 31 <= v < 2 ** 31 for v in values) else "bigint")
            elif values and all(isinstance(v, str) and DATETIME.match(v) for v in values):
                columns.append("datetime")
            else:
                columns.append("nvarchar")
        metadata = struct.pack("<H", len(columns))
        for description, kind in zip(cursor.description, columns):
            metadata += struct.pack("<IH", 0, 0x0001)
            if kind == "int" or kind == "bigint":
                metadata += bytes([0x26, 4 if kind == "int" else 8])
            elif kind == "datetime":
                metadata += bytes([0x6F, 8])
            else:
                metadata += bytes([0xE7]) + struct.pack("<H", 8000) + COLLATION
            metadata += b_varchar(description[0])
        answer = bytes([0x81]) + metadata
        for row in rows:
            answer += b"\xD1"
            for value, kind in zip(row, columns):
                if kind == "nvarchar":
                    text = b"" if value is None else str(value).encode("utf-16-le")
                    answer += b"\xFF\xFF" if value is None else struct.pack("<H", len(text)) + text
                elif value is None:
                    answer += b"\x00"
                elif kind == "datetime":
                    moment = datetime.datetime.fromisoformat(value)
                    since = moment - datetime.datetime(1900, 1, 1)
                    ticks = round((since.seconds + since.microseconds / 1e6) * 300)
                    answer += b"\x08" + struct.pack("<iI", since.days, ticks)
                else:
                    answer += bytes([4]) + struct.pack("<i", value) if kind == "int" else bytes([8]) + struct.pack("<q", value)
        return answer + done(0x0010, len(rows), 0xC1)


def browser(udp, data):
    # SQL Server Browser: 0x04, the instance name, a zero byte; the answer names the TCP port.
    while True:
        request, client = udp.recvfrom(1024)
        name = request[1:].rstrip(b"\x00").decode("ascii", "replace")
        if request[:1] == b"\x04" and name.lower() == data["instance"].lower():
            text = "ServerName;%s;InstanceName;%s;IsClustered;No;Version;15.0.2000.5;tcp;%d;;" % (socket.gethostname().upper(), data["instance"], TCP_PORT)
            udp.sendto(b"\x05" + struct.pack("<H", len(text)) + text.encode("ascii"), client)


def main():
    with open(os.environ["SQLSERVER_DATA"]) as source:
        data = json.load(source)
    listener = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    listener.bind((HOST, TCP_PORT))
    listener.listen(16)
    udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    udp.bind((HOST, BROWSER_PORT))
    if os.fork():
        os._exit(0)
    os.setsid()
    null = os.open(os.devnull, os.O_RDWR)
    for descriptor in (0, 1, 2):
        os.dup2(null, descriptor)
    threading.Thread(target=browser, args=(udp, data), daemon=True).start()
    while True:
        sock, _ = listener.accept()
        threading.Thread(target=Connection(sock, data).serve, daemon=True).start()


if __name__ == "__main__":
    main()
