#!/usr/bin/env python3
"""A simulated CEL-35X sound meter, for tests and for trying the program by hand.

This is NOT the real instrument. It speaks the CEL-35X protocol exactly as
src/InstrumentModel/Cel35xModel/Cel35x.cs sends and reads it. It serves only what the program
asks for (header, run memory, peak counts), and every answer is built from a hand-written data
file. The file is read again for every command, so an edit takes effect at once.

Start it on stdin/stdout behind socat, which gives it a serial device:

    socat PTY,link=/tmp/sim/ttyCel35,raw,echo=0 \
          EXEC:"python3 stubs/cel35x-sim.py stubs/cel35x-example.txt"

Then set the program's CEL-35X port to /tmp/sim/ttyCel35 (with useUsbInterface false).

Behaviour
- While the data file does not exist, the meter is switched off or out of reach: commands are
  read and dropped, and nothing is answered. Put the file back and it answers again.
- A data file that cannot be read is treated like a missing one, and the reason goes to stderr
  (socat passes it through).
- A data file with no runs is an empty meter (runsSaved 0). The program reports this as
  "instrument empty".
- Commands are 22 bytes: E8 C6 0B cmd data[16] cs_lo cs_hi. The checksum is the two's
  complement of the sum of the little-endian 16-bit words in bytes 0..19. Bytes before an E8 C6
  are skipped. A block with a bad checksum or a size byte other than 0x0B is noise: the
  simulator drops its first byte, looks for the next E8 C6, and answers nothing, so the program
  times out and sends again.
- Replies are D7 B5 size error payload cs_lo cs_hi, checksummed the same way over everything
  before the checksum. Command 1 (header), 2 (run memory block n) and 3 (peak-count block n)
  get a 134-byte reply with a 128-byte payload and error byte 0. n is little endian in data
  bytes 0-1. Blocks past the stored data are all zeros. Cel35x.cs does not read the size byte;
  the simulator sends the block length in 16-bit words there (0x43 long, 0x0B short), as the
  commands do.
- Any other command, and command 3 when "Peak Counts = no" or past the blocks that
  "Peak Counts = n" serves, gets a 22-byte reply with error byte 1. Cel35x.cs takes an error
  to the first peak-count request to mean "this meter keeps no peak counts", and then writes
  the runs without a <Peak Count> section.

Data file format: plain text, one "key = value" per line. Keys ignore case and extra spaces,
"#" starts a comment, and blank lines do not count. The per-run keys are the names the program
writes into its .csv files, so a run's file can be checked against its block line by line.

  Instrument keys (before the first [run]):
    Serial      = 1234567         required, up to 7 digits. The program pads it to 7 digits.
    Variant     = 350             350 (standard, the default), 352 (plus) or 35X (X model).
                                  0xNN sends a raw variant byte, which the program refuses.
    Memory      = 65536           total user memory in bytes (even, at most 131070; default
                                  65536). The runs must fit in it. The header gives the
                                  memory left over as free, so the program reads just the
                                  128-byte blocks the runs take up.
    Peak Counts = yes             the default; "no" makes a meter that answers peak-count
                                  requests with an error, and a number n one that answers
                                  only the first n peak-count blocks (16 runs a block).
  [run]   starts a run. Runs are stored, and numbered by the program (RunNumber 1, 2, ...),
          in file order. Give each run its own start second, because the program names the
          file <serial>_<start>.csv.
    Start = 2024-03-15 07:30:00   required (years 2000-2099)
    Duration = 08:00:00           hh:mm:ss[.hh], hours at most 99
    Range Offset = 40.0           dB added to every level (0 .. 204.8, steps of 0.003125)
    Sample Count = 28800          0 .. 2147483647 (the program reads a signed 32-bit number;
                                  it shows it in the histograms too)
    Overload = no                 Battery Low = no
    Before Cal Date / Before Cal Pot / Before Cal Pot dB / Before Cal SPL, and the same for
    After: date, raw pot 0..255, pot -6.4..6.35 dB (steps of 0.05), SPL 0..204.8 dB. An
    SPL of 0 means "no calibration", so the program then shows a blank date.
    LAeq, LCeq, Lavg Fixed, LAIeq, Zpeak, Cpeak, Apeak, LASmax, LAFmax, LAImax, LASmin,
    LAFmin, LAImin = dB, from Range Offset to Range Offset + 204.8, shown to 0.1 dB.
    LCeq is shown only by a 352.
    LCeq Dose = number            8-byte total after LCeq, in 256ths (shown to 0.1, by a 352)
    Zpeak Time, Cpeak Time, Apeak Time, LASmax Time, ... LAImin Time = yyyy-mm-dd hh:mm:ss.
    The meter keeps only day and time of day, so the time must fall in the start's month, or
    in the next month on a day before the start day.
    Pa2Hrs, Dose Fixed = number (4-byte float, shown to 0.01 / 0.1). The program works out
    Pa2Sec from Pa2Hrs.
    Overload Duration, Underrange Duration, Over 140 dB Duration = hh:mm:ss[.hh], below 596 h
    135dB, 137dB, 140dB = peak counts 0..65535
    Q3 Total, Q3 Over 90 = seconds. Q3 Bins = 20 numbers, seconds in the bins 70..89 dB.
    Q5 Total, Q5 Over 90 and Q5 Bins work the same way.
    Profile = Cpeak LAeq Lavg Zpeak   one line per minute, in dB: from Range Offset to
                                      Range Offset + 102.375, steps of 0.025.
  Keys left out default to 0, "no", the start time or 00:00:00, and levels to Range Offset.
  RunNumber, ProfileRecordCount and Pa2Sec are worked out by the program.
"""

import datetime
import os
import re
import struct
import sys

LEVEL_STEP = 0.003125      # cumulative levels, cal SPL, range offset: dB per count
PROFILE_STEP = 0.025       # profile levels: dB per count (12-bit counts)

# Offsets in the 368-byte cumulative record (CEL350CumulativeRecord).
LEVELS = {'laeq': 36, 'lavg fixed': 38, 'laieq': 40, 'zpeak': 50, 'cpeak': 52, 'apeak': 54,
          'lasmax': 68, 'lafmax': 70, 'laimax': 72, 'lasmin': 86, 'lafmin': 88,
          'laimin': 90, 'lceq': 352}
TIMES = {'zpeak time': 56, 'cpeak time': 60, 'apeak time': 64, 'lasmax time': 74,
         'lafmax time': 78, 'laimax time': 82, 'lasmin time': 92, 'lafmin time': 96,
         'laimin time': 100}
SPANS = {'overload duration': 104, 'underrange duration': 108, 'over 140 db duration': 112}
FLOATS = {'pa2hrs': 42, 'dose fixed': 46}
CALS = {'after': 2, 'before': 12}      # 10-byte blocks: SPL(2) pot dB(1) raw pot(1) date(6)
HISTOGRAMS = {'q3': 120, 'q5': 236}    # 116-byte blocks: total(8) 20 bins(5 each) over 90(8)
OTHER_RUN_KEYS = {'start', 'duration', 'range offset', 'sample count', 'overload', 'lceq dose',
                  'battery low', '135db', '137db', '140db', 'profile'}
RUN_KEYS = (set(LEVELS) | set(TIMES) | set(SPANS) | set(FLOATS) | OTHER_RUN_KEYS
            | {c + s for c in CALS for s in (' cal date', ' cal pot', ' cal pot db', ' cal spl')}
            | {h + s for h in HISTOGRAMS for s in (' total', ' bins', ' over 90')})
METER_KEYS = {'serial', 'variant', 'memory', 'peak counts'}
VARIANTS = {'350': 0x00, '352': 0x01, '35X': 0xFF}


def read_data_file(path):
    """Return (meter, runs): meter is a dict, each run a dict with its profile lines as a list."""
    meter, runs = {}, []
    with open(path, encoding='utf-8') as f:
        for number, line in enumerate(f, 1):
            line = line.split('#', 1)[0].strip()
            if not line:
                continue
            if line.lower() == '[run]':
                runs.append({'profile': [], 'line': number})
                continue
            key, sep, value = line.partition('=')
            key, value = ' '.join(key.split()).lower(), value.strip()
            allowed = RUN_KEYS if runs else METER_KEYS
            if not sep or key not in allowed:
                raise ValueError('line %d: unknown line %r' % (number, line))
            if key == 'profile':
                runs[-1]['profile'].append((number, value))
            else:
                (runs[-1] if runs else meter)[key] = value
    return meter, runs


def bcd(n):
    if not 0 <= n <= 99:
        raise ValueError('%d does not fit in two BCD digits' % n)
    return (n // 10) << 4 | n % 10


def count(value, step, low, high, what):
    n = round(value / step)
    if not low <= n <= high:
        raise ValueError('%s %s is out of range' % (what, value))
    return n


def date_bytes(d):
    """6 BCD bytes yy mm dd hh mm ss, years counted from 2000 (Cel35x.ByteToDateTime)."""
    return bytes(bcd(x) for x in (d.year - 2000, d.month, d.day, d.hour, d.minute, d.second))


def parse_date(text):
    return datetime.datetime.strptime(text, '%Y-%m-%d %H:%M:%S')


def parse_span(text):
    """hh:mm:ss[.hh] to (hours, minutes, seconds, hundredths)."""
    m = re.fullmatch(r'(\d+):(\d\d):(\d\d)(?:\.(\d\d?))?', text)
    if not m:
        raise ValueError('%r is not hh:mm:ss[.hh]' % text)
    return int(m[1]), int(m[2]), int(m[3]), int((m[4] or '0').ljust(2, '0'))


def short_time(t, start):
    """4 BCD bytes day hh mm ss. Checked by decoding as Cel35x.ShortByteToDateTime does."""
    try:
        back = datetime.datetime(start.year, start.month, t.day, t.hour, t.minute, t.second)
        if back.day < start.day:
            back = back.replace(month=back.month % 12 + 1, year=back.year + back.month // 12)
    except ValueError:
        back = None
    if back != t:
        raise ValueError('%s cannot be stored as day and time of a run started %s' % (t, start))
    return bytes(bcd(x) for x in (t.day, t.hour, t.minute, t.second))


def cumulative_record(run):
    """The 368-byte cumulative record followed by the 6-byte profile entries of one run."""
    get = lambda key, default='0': run.get(key, default)
    rec = bytearray(368)
    if 'start' not in run:
        raise ValueError('Start is missing')
    start = parse_date(run['start'])
    offset_count = count(float(get('range offset')), LEVEL_STEP, 0, 65535, 'Range Offset')
    offset = offset_count * LEVEL_STEP
    struct.pack_into('<H', rec, 22, offset_count)
    rec[24:30] = date_bytes(start)
    h, m, s, hs = parse_span(get('duration', '00:00:00'))
    rec[30:34] = bytes((bcd(h), bcd(m), bcd(s), bcd(hs)))
    flag = lambda key: {'yes': 1, 'no': 0}[get(key, 'no').lower()]
    rec[34] = 0x20 * flag('overload') | 0x10 * flag('battery low')
    for key, at in LEVELS.items():
        v = float(get(key, str(offset)))
        struct.pack_into('<H', rec, at, count(v - offset, LEVEL_STEP, 0, 65535, key))
    for key, at in TIMES.items():
        rec[at:at + 4] = short_time(parse_date(get(key, str(start))), start)
    for key, at in SPANS.items():
        h, m, s, hs = parse_span(get(key, '00:00:00'))
        # Hundredths; the program multiplies them by 10 in a signed 32-bit int.
        struct.pack_into('<I', rec, at, count(((h * 60 + m) * 60 + s) * 100 + hs, 1, 0,
                                              (2 ** 31 - 1) // 10, key))
    for key, at in FLOATS.items():
        struct.pack_into('<f', rec, at, float(get(key)))
    rec[354:362] = round(float(get('lceq dose')) * 256).to_bytes(8, 'little')
    struct.pack_into('<I', rec, 116, count(int(get('sample count')), 1, 0, 2 ** 31 - 1,
                                           'Sample Count'))   # read as a signed int
    for which, at in CALS.items():
        spl = count(float(get(which + ' cal spl')), LEVEL_STEP, 0, 65535, 'Cal SPL')
        pot_db = count(float(get(which + ' cal pot db')), 0.05, -128, 127, 'Cal Pot dB')
        struct.pack_into('<HbB', rec, at, spl, pot_db, int(get(which + ' cal pot')))
        if spl:
            if which + ' cal date' not in run:
                raise ValueError('%s Cal Date is missing (its SPL is not 0)' % which.title())
            rec[at + 4:at + 10] = date_bytes(parse_date(run[which + ' cal date']))
    for which, at in HISTOGRAMS.items():
        bins = get(which + ' bins', '0 ' * 20).split()
        if len(bins) != 20:
            raise ValueError('%s Bins needs 20 numbers' % which.upper())
        block = round(float(get(which + ' total')) * 256).to_bytes(8, 'little')
        for b in bins:
            block += round(float(b) * 256).to_bytes(5, 'little')
        block += round(float(get(which + ' over 90')) * 256).to_bytes(8, 'little')
        rec[at:at + 116] = block
    # Profile size in 16-bit words, 3 words an entry; the checksum over bytes 0..365 is taken
    # with the after-cal block (bytes 2..11) counted as zeros, as CEL350CumulativeRecord checks.
    struct.pack_into('<H', rec, 0, 3 * len(run['profile']))
    summed = bytes(rec[:2]) + bytes(10) + bytes(rec[12:366])
    struct.pack_into('<H', rec, 366, checksum(summed))
    entries = b''
    for number, line in run['profile']:
        values = line.split()
        if len(values) != 4:
            raise ValueError('line %d: a profile line needs Cpeak LAeq Lavg Zpeak' % number)
        cp, la, lv, zp = (count(float(v) - offset, PROFILE_STEP, 0, 4095, 'profile value')
                          for v in values)
        # Four 12-bit counts packed as CEL350ProfileRecord unpacks them.
        entries += bytes(((cp & 0xF) << 4 | la >> 8, cp >> 4, zp >> 4, la & 0xFF, lv & 0xFF,
                          (zp & 0xF) << 4 | lv >> 8))
    return bytes(rec) + entries


def checksum(data):
    """Two's complement of the sum of little-endian 16-bit words (Cel35x.CalcCheckSum)."""
    return -sum(struct.unpack('<%dH' % (len(data) // 2), data)) & 0xFFFF


def build_meter(path):
    """Return (header, run memory, peak counts or None) built from the data file."""
    meter, runs = read_data_file(path)
    serial = meter.get('serial', '')
    if not re.fullmatch(r'\d{1,7}', serial):
        raise ValueError('Serial must be 1 to 7 digits')
    v = meter.get('variant', '350').upper()
    if v not in VARIANTS and not re.fullmatch(r'0X[0-9A-F]{1,2}', v):
        raise ValueError('Variant must be 350, 352, 35X or 0xNN')
    variant = VARIANTS[v] if v in VARIANTS else int(v, 16)
    memory = int(meter.get('memory', '65536'))
    stored = b''
    for number, run in enumerate(runs, 1):
        try:
            stored += cumulative_record(run)
        except Exception as e:
            raise ValueError('run %d (line %d): %s' % (number, run['line'], e))
    if memory % 2 or not 0 < memory <= 131070 or len(stored) > memory:
        raise ValueError('Memory %d is odd, out of range or too small for %d bytes of runs'
                         % (memory, len(stored)))
    peaks = b''
    for run in runs:
        peaks += struct.pack('<HHHH', *(int(run.get(k, '0')) for k in ('135db', '137db', '140db')),
                             0)
    served = meter.get('peak counts', 'yes').lower()
    if served == 'no':
        peaks = None
    elif served.isdigit():
        peaks = peaks[:int(served) * 128]
    now = datetime.datetime.now()
    header = bytearray(128)
    # Model 350 in BCD, variant, firmware 1.0, English, memories of 2 x 16 KB.
    header[0:8] = bytes((0x50, 0x03, variant, 1, 0, 0, 2, 2))
    struct.pack_into('<H', header, 8, memory // 2)
    header[10:17] = serial.rjust(7, '0').encode('ascii')
    header[17] = 0                                         # display mode ISO
    header[18:42] = b'CEL-35X     SIMULATED   '             # the two user text lines
    # Auto-cal 5.0 s, contrast 50, alarm off, alarm levels 85/87/135/137/85/140 dB.
    struct.pack_into('<HBB6H', header, 42, 50, 50, 0, 850, 870, 1350, 1370, 850, 1400)
    struct.pack_into('<HH', header, 60, 330, 330)           # 3.3 V supplies
    # Free memory and runs saved: the program reads (Memory - free) / 128 blocks, rounded up.
    struct.pack_into('<HH', header, 74, (memory - len(stored)) // 2, len(runs))
    struct.pack_into('<HH', header, 78, 600, 290)           # battery 600 minutes, 2.90 V
    header[82:88] = date_bytes(now)
    header[88] = 1                                          # not intrinsically safe
    struct.pack_into('<HH', header, 92, 330, 180)
    return bytes(header), stored, peaks


def reply(error, payload=bytes(16)):
    """A 134-byte reply for a 128-byte payload, a 22-byte one for the default 16 zeros."""
    block = bytes((0xD7, 0xB5, (len(payload) + 6) // 2, error)) + payload
    return block + struct.pack('<H', checksum(block))


last_error = None


def answer(command, path):
    """The reply to one good command block, or None to stay silent."""
    global last_error
    try:
        header, stored, peaks = build_meter(path)
        last_error = None
    except FileNotFoundError:
        return None
    except Exception as e:
        if str(e) != last_error:           # say it once, not at every poll
            last_error = str(e)
            sys.stderr.write('cel35x-sim: %s: %s\n' % (path, e))
        return None
    block = command[4] | command[5] << 8
    if command[3] == 1:
        return reply(0, header)
    if command[3] == 2:
        return reply(0, stored[block * 128:block * 128 + 128].ljust(128, b'\0'))
    if command[3] == 3 and peaks is not None and block * 128 < len(peaks):
        return reply(0, peaks[block * 128:block * 128 + 128].ljust(128, b'\0'))
    return reply(1)


def main():
    if len(sys.argv) != 2:
        sys.exit('usage: cel35x-sim.py DATA-FILE')
    pending = b''
    while True:
        data = os.read(0, 4096)
        if not data:
            return
        pending += data
        while True:
            sync = pending.find(b'\xe8\xc6')
            if sync < 0:
                pending = pending[-1:] if pending.endswith(b'\xe8') else b''
                break
            pending = pending[sync:]
            if len(pending) < 22:
                break
            command = pending[:22]
            if command[2] != 0x0B or checksum(command[:20]) != command[20] | command[21] << 8:
                pending = pending[1:]        # noise: resynchronise, answer nothing
                continue
            pending = pending[22:]
            out = answer(command, sys.argv[1])
            while out:
                out = out[os.write(1, out):]


if __name__ == '__main__':
    main()
