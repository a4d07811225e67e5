#!/usr/bin/env python3
# cel24x-sim.py - a SIMULATED CEL-24X sound meter, for tests and for trying FenveNor without
# the instrument. It is not the real instrument and not its firmware: it answers only what
# src/InstrumentModel/Cel24xModel/Cel24x.cs asks, with answers taken from a data file.
#
# Start it behind socat, which makes the pseudo-terminal that the HID stand-in (stubs/winstub.c)
# opens as the USB HID device named in WINSTUB_HID="<path>:<vid hex>:<pid hex>":
#   mkdir -p /tmp/sim
#   socat PTY,link=/tmp/sim/cel24x,raw,echo=0 EXEC:"python3 stubs/cel24x-sim.py stubs/cel24x-example.txt"
#   WINSTUB_HID=/tmp/sim/cel24x:1771:0F14 MONO_IOMAP=all mono src/bin/Debug/net48/FenveNor.exe
#
# Reports: each output report from the program arrives on stdin as 65 bytes: 0 (report id), then
# the ASCII command, NUL padded, e.g. <SERIAL(?)>. Each is answered on stdout with one 65-byte
# input report: 0, then the ASCII reply <NAME(value)sum>, NUL padded. NAME is the command's name;
# sum is the low byte of the sum of the character codes from '<' up to and including ')', as two
# upper-case hex digits.
#   <SERIAL(?)>       value: the serial (the program accepts only 7 characters)
#   <MODEL(?)>        value: the model (the program accepts CEL-242, CEL-246, 816-2, 816-4)
#   <GETRUNS(?)>      value: the number of runs
#   <GETRUN(n)>       value: the number of lines of run n (from 1); makes run n current
#   <GETNEXTLINE(?)>  value: the next line of the current run
# Answered with ERR as the value: unknown commands, a bad argument, GETRUN of a run that does not
# exist, GETNEXTLINE before any GETRUN or past the run's last line, serial or model missing from
# the file. A reply longer than 64 characters cannot be sent: it is reported on stderr and nothing
# is sent (the program times out after 1 s); a line too long to send still counts as fetched.
# Lines therefore hold at most 47 characters.
#
# The data file is read again for every command, so edits take effect at once. While it does not
# exist the unit is silent: reports are read and dropped, nothing is answered (as if unplugged).
# GETNEXTLINE counts along the current run of the file as it is now.
#
# Data file format (plain text):
#   # comment                 lines starting with # are ignored everywhere, also inside runs
#   serial = 2400123          the serial number (spaces around the value are dropped)
#   model = CEL-246           the model
#   bad sum = GETNEXTLINE     replies to these commands (names, space separated) carry a wrong
#                             sum, as a garbled reply would
#   begin run                 starts a run; every following line is one line of the run,
#   ...                       sent verbatim (blank lines too), until
#   end run                   which ends it. Runs are numbered 1, 2, ... in file order.
# Other lines outside runs are ignored (noted on stderr). No runs: GETRUNS answers 0.
# How the program reads the lines (Cel24x.DownloadInstrument): first fields and values lose the
# speech marks around them, if any, e.g. "Start","2024-05-14 09:30:00" and "Interval (s)",60
# (name starting with Interval, whole seconds). After a line starting
# with <Profile, every line up to the next line starting with < is a profile line: records
# joined by & are split, and a record whose first field is a count, e.g. "3",..., is written
# with Start + count x Interval in place of the count; other profile records are dropped.
import os
import re
import sys

REPORT = 65
last_warnings = []  # the data file's warnings are shown again only when they change


def log(text):
    sys.stderr.write("cel24x-sim: %s\n" % text)
    sys.stderr.flush()


def load(path):
    """Returns (settings dict, list of runs, each a list of lines), or None if there is no file."""
    try:
        with open(path, encoding="ascii", errors="replace", newline="") as f:
            text = f.read()
    except FileNotFoundError:
        return None
    except OSError as e:
        log("cannot read %s: %s" % (path, e))
        return None
    global last_warnings
    settings, runs, run, warnings = {}, [], None, []
    for number, line in enumerate(text.splitlines(), 1):
        if line.startswith("#"):
            continue
        if run is not None:
            if line.strip() == "end run":
                runs.append(run)
                run = None
            else:
                run.append(line)
        elif line.strip() == "begin run":
            run = []
        elif "=" in line:
            key, value = line.split("=", 1)
            settings[key.strip().lower()] = value.strip()
        elif line.strip():
            warnings.append("%s line %d ignored: %s" % (path, number, line))
    if run is not None:
        warnings.append("%s: last run has no 'end run'; taken as ended" % path)
        runs.append(run)
    if warnings != last_warnings:
        for w in warnings:
            log(w)
        last_warnings = warnings
    return settings, runs


def reply(name, value, bad_sum=False):
    text = "<%s(%s)" % (name, value)
    return "%s%02X>" % (text, (sum(text.encode("ascii", "replace")) + bad_sum) & 0xFF)


def main():
    if len(sys.argv) != 2:
        sys.exit("usage: cel24x-sim.py DATAFILE")
    path = sys.argv[1]
    current = None  # [run number, index of the next line] after GETRUN
    buffer = b""
    while True:
        chunk = os.read(0, 4096)
        if not chunk:
            return
        buffer += chunk
        while len(buffer) >= REPORT:
            report, buffer = buffer[:REPORT], buffer[REPORT:]
            data = load(path)
            if data is None:
                continue  # no data file: no unit, stay silent
            settings, runs = data
            command = report[1:].rstrip(b"\0").decode("ascii", "replace")
            match = re.fullmatch(r"<([A-Z]+)\((.*)\)>", command)
            name, arg = match.groups() if match else ("ERR", None)
            value = "ERR"
            if name in ("SERIAL", "MODEL") and arg == "?":
                value = settings.get(name.lower(), "ERR")
            elif name == "GETRUNS" and arg == "?":
                value = str(len(runs))
            elif name == "GETRUN" and arg.isdigit() and 1 <= int(arg) <= len(runs):
                current = [int(arg), 0]
                value = str(len(runs[current[0] - 1]))
            elif name == "GETNEXTLINE" and arg == "?" and current:
                lines = runs[current[0] - 1] if current[0] <= len(runs) else []
                if current[1] < len(lines):
                    value = lines[current[1]]
                    current[1] += 1
            bad_sum = name in settings.get("bad sum", "").upper().split()
            answer = reply(name, value, bad_sum).encode("ascii", "replace")
            if len(answer) > REPORT - 1:
                log("reply to %s is %d characters, more than 64; nothing sent: %s"
                    % (command, len(answer), answer.decode()))
                continue
            out = b"\0" + answer.ljust(REPORT - 1, b"\0")
            while out:
                out = out[os.write(1, out):]


if __name__ == "__main__":
    main()
