#!/usr/bin/env python3
"""Simulated Apex pump, for tests and for trying FenveNor without the real pump.

This is NOT the real pump. It answers the Apex protocol the way
src/InstrumentModel/ApexModel/Apex.cs speaks it, with every answer built
from a plain text data file that is read again for each command, so edits
take effect at once. While the data file does not exist the pump is "away":
commands are read and thrown away and nothing is answered.

Start it behind socat, which gives it a serial device (a pseudo-terminal):

    socat PTY,link=/tmp/sim/ttyApex,raw,echo=0 \
          EXEC:"python3 stubs/apex-sim.py stubs/apex-example.txt"

and set FenveNor's Apex port to /tmp/sim/ttyApex. Messages go to stderr.

Data file (see stubs/apex-example.txt); '#' starts a comment, blank lines
are ignored:

    serial = 1234567      serial number (answer to "glserial")
    model = 510           model (answer to "gmodel"; FenveNor takes 510, 511)
    digits = 1            optional: answer "gdata(n)" only when n is written
                          with exactly this many digits (FenveNor tries n,
                          0n, 00n); default: any width
    N 1 05/03/24 08:00:00 01:30:00 01:30:00 2.00 21.5 E0
                          one stored event per line: type (N or T), run
                          number (1 starts a new sample), date dd/MM/yy,
                          time HH:mm:ss, pump-on duration, duration (both
                          hours:minutes:seconds), flow rate, temperature,
                          error E0..E3. Fields are separated by spaces or
                          commas and are sent as written, unchecked.

No event lines make an empty pump (block count 0).

Protocol: frame = 0x54, type (1 command, 2 ACK reply, 3 NACK), 0x40|size
code (0-8 = that many data bytes, 9 = 16, 10 = 32, 11 = 64), data (ASCII,
NUL padded), CRC-16 (polynomial 0x1021, start 0) over type..data, high byte
first. Replies (ACK, with the shortest block that holds them):
    "glserial\r"  ->  "@" serial "\r"   (FenveNor drops the first character)
    "gmodel\r"    ->  model "\r"        (FenveNor drops the last character)
    "gdata(0)\r"  ->  model "," serial "," count "\r"  (count = 3rd field)
    "gdata(n)\r"  ->  event n joined by commas, then "\r" (dropped)
Anything else, an event number out of range, a value missing from the file
or a bad CRC gets a NACK (type 3, no data). A reply longer than 64 bytes
cannot be framed: it is reported on stderr and answered with a NACK.
"""

import os
import re
import select
import sys
import time

SYNC, COMMAND, ACK, NACK = 0x54, 1, 2, 3
last_warnings = []


def crc16(data):
    """CRC-16, polynomial 0x1021, start value 0, most significant bit first."""
    crc = 0
    for byte in data:
        crc ^= byte << 8
        for _ in range(8):
            crc = ((crc << 1) ^ 0x1021) if crc & 0x8000 else (crc << 1)
            crc &= 0xFFFF
    return crc


def block_size(code):
    """Data bytes for the low nibble of the size byte (as CalcBufferBlockSize)."""
    code &= 15
    return code if code <= 8 else {9: 16, 10: 32}.get(code, 64)


def frame(kind, text=b""):
    """Build a frame of the given type holding text, NUL padded."""
    n = len(text)
    if n <= 8:
        size, code = n, n
    else:
        size, code = next((s, c) for s, c in ((16, 9), (32, 10), (64, 11)) if n <= s)
    body = bytes([kind, 0x40 | code]) + text + b"\0" * (size - n)
    crc = crc16(body)
    return bytes([SYNC]) + body + bytes([crc >> 8, crc & 0xFF])


def log(msg):
    sys.stderr.write("apex-sim: %s\n" % msg)
    sys.stderr.flush()


def read_data(path):
    """Return the data file as a dict (serial, model, digits, events), or None if absent."""
    try:
        with open(path, encoding="ascii", errors="replace") as f:
            lines = f.read().splitlines()
    except FileNotFoundError:
        return None
    except OSError as e:
        log("cannot read %s: %s" % (path, e))
        return None
    data = {"serial": None, "model": None, "digits": None, "events": []}
    warnings = []
    for number, line in enumerate(lines, 1):
        line = line.split("#", 1)[0].strip()
        if not line:
            continue
        if "=" in line:
            key, value = (s.strip() for s in line.split("=", 1))
            key = key.lower()
            if key in ("serial", "model", "digits"):
                data[key] = value
            else:
                warnings.append("%s:%d: unknown key %r ignored" % (path, number, key))
        else:
            fields = [s for s in re.split(r"[\s,]+", line) if s]
            if len(fields) != 9:
                warnings.append("%s:%d: %d fields, not 9 (sent anyway)" % (path, number, len(fields)))
            data["events"].append(",".join(fields))
    global last_warnings
    if warnings != last_warnings:  # say it once per change of the file, not per command
        for w in warnings:
            log(w)
        last_warnings = warnings
    return data


def answer(command, data):
    """Return the reply text (bytes) for a command, or None for a NACK."""
    if command == "glserial\r":
        return None if data["serial"] is None else "@" + data["serial"] + "\r"
    if command == "gmodel\r":
        return None if data["model"] is None else data["model"] + "\r"
    m = re.fullmatch(r"gdata\((\d+)\)\r", command)
    if not m:
        return None
    digits = data["digits"]
    if digits and digits.isdigit() and len(m.group(1)) != int(digits):
        return None
    index = int(m.group(1))
    events = data["events"]
    if index == 0:
        return "%s,%s,%d\r" % (data["model"] or "", data["serial"] or "", len(events))
    if index <= len(events):
        return events[index - 1] + "\r"
    return None


def handle(frame_bytes, path):
    """Answer one complete received frame (if the data file exists)."""
    data = read_data(path)
    if data is None:
        return  # pump away: say nothing
    size = block_size(frame_bytes[2])
    body = frame_bytes[1:size + 3]
    crc = (frame_bytes[size + 3] << 8) | frame_bytes[size + 4]
    if crc16(body) != crc or frame_bytes[1] != COMMAND:
        log("bad frame %s: NACK" % frame_bytes.hex())
        os.write(1, frame(NACK))
        return
    command = body[2:].rstrip(b"\0").decode("ascii", "replace")
    reply = answer(command, data)
    if reply is not None and len(reply) > 64:
        log("reply to %r is %d bytes, more than 64: NACK" % (command, len(reply)))
        reply = None
    if reply is None:
        log("%r -> NACK" % command)
        os.write(1, frame(NACK))
    else:
        log("%r -> %r" % (command, reply))
        os.write(1, frame(ACK, reply.encode("ascii", "replace")))


def main():
    if len(sys.argv) != 2:
        sys.exit("usage: apex-sim.py DATA-FILE")
    path = sys.argv[1]
    buf = b""
    last = time.monotonic()
    while True:
        select.select([0], [], [])
        chunk = os.read(0, 256)
        if not chunk:
            return  # the other side has gone
        now = time.monotonic()
        if now - last > 1.0:
            buf = b""  # a partial frame older than the program's 1 s wait is stale
        last = now
        buf += chunk
        while buf:
            if buf[0] != SYNC:
                buf = buf[1:]  # not a frame start: skip
                continue
            if len(buf) < 3 or len(buf) < block_size(buf[2]) + 5:
                break  # wait for the rest of the frame
            n = block_size(buf[2]) + 5
            handle(buf[:n], path)
            buf = buf[n:]


if __name__ == "__main__":
    main()
