#!/usr/bin/env python3
"""Stand-in for the ccTalk devices that 015 (payment-device-notereader-cctalk: a bill validator,
plain or BNV-encrypted) and 017 (payment-device-coinacceptor-cctalk: a coin acceptor) drive over
a serial line. Written from 015's and 017's CCTalk / NoteReader / CoinAcceptor code only.

It makes a pseudo-terminal pair with socat; the host side is the symlink given by --link (the
plug-in's PortName). Like a one-wire ccTalk bus it echoes every byte the host sends, then the
device answers the frames addressed to it, computing every reply and checksum from the request:
  1 reset, 254 simple poll, 228 master inhibit, 231 inhibit status, 244/245/246 identification,
  157 bill id (note), 184 coin id (coin), 159 buffered bill events (note), 229 buffered credits
  (coin), 154 route bill (note). Anything else gets a NAK.
The event counter starts at 0 after a reset and runs 1..255, then wraps to 1.

Control input (stdin, one command a line):
  insert <channel> [count]   put notes/coins on channel 1..16 (coins: count of them)
  return <channel>           (note) a note that goes to escrow and comes back out when routed
  quit
Inserted money waits in a queue; after each buffered-events poll at most 5 of it is taken, so the
host never misses an event. A note reader takes one note at a time (escrow, then route).
Events are printed on stdout, one a line: "EVENT <NAME> [value]".
"""
import argparse, os, select, subprocess, sys, time

HOST = 1


def event(name, value=""):
    print(("EVENT %s %s" % (name, value)).strip(), flush=True)


def checksum(buf):
    return (-sum(buf)) & 0xFF


def crc16(buf):
    crc = 0
    for b in buf:
        crc ^= b << 8
        for _ in range(8):
            crc = ((crc << 1) ^ 0x1021) if crc & 0x8000 else crc << 1
            crc &= 0xFFFF
    return crc


# BNV encryption as 015's CCTalkCrypt does it (the device decrypts what the host encrypted, and
# encrypts its replies), over buf[offset:offset+length] in place.
TAPS = [7, 4, 5, 3, 1, 2, 3, 2, 6, 1]


def reverse_bits(b):
    return int("{:08b}".format(b)[::-1], 2)


def encrypt(key, buf, off, n):
    mask = ~(16 * key[0] + key[4]) & 0xFF
    for i in range(off, off + n):
        buf[i] ^= mask
    for i in range(n):
        if key[3] & (1 << (i % 4)):
            buf[off + i] = reverse_bits(buf[off + i])
    for i in range(12):
        feed = 128 if buf[off + n - 1] & 1 else 0
        for k in range(n):
            if buf[off + k] & (1 << TAPS[(key[1] + k) % 10]):
                feed ^= 128
        for k in range(n):
            shift = 128 if buf[off + k] & 1 else 0
            if (key[5] ^ 0x63) & (1 << ((i + k) % 8)):
                shift ^= 128
            buf[off + k] = ((buf[off + k] >> 1) + feed) & 0xFF
            feed = shift
    mask = (16 * key[2] + key[2]) & 0xFF
    for i in range(off, off + n):
        buf[i] ^= mask


def decrypt(key, buf, off, n):
    mask = (16 * key[2] + key[2]) & 0xFF
    for i in range(off, off + n):
        buf[i] ^= mask
    for i in range(11, -1, -1):
        feed = 1 if buf[off] & 0x80 else 0
        for k in range(n):
            if buf[off + k] & (1 << (TAPS[(key[1] + k) % 10] - 1)):
                feed ^= 1
        for k in range(n - 1, -1, -1):
            shift = 1 if buf[off + k] & 0x80 else 0
            if (key[5] ^ 0x63) & (1 << ((i + k - 1) % 8)):
                shift ^= 1
            buf[off + k] = ((buf[off + k] << 1) + feed) & 0xFF
            feed = shift
    for i in range(n):
        if key[3] & (1 << (i % 4)):
            buf[off + i] = reverse_bits(buf[off + i])
    mask = ~(16 * key[0] + key[4]) & 0xFF
    for i in range(off, off + n):
        buf[i] ^= mask


class Device:
    def __init__(self, fd, args):
        self.fd, self.args = fd, args
        self.note = args.kind == "note"
        self.key = [int(k) & 0xFF for k in args.key.split(",")] if args.key else None
        self.values = [int(v) for v in args.values.split(",")] if args.values else (
            [500, 1000, 2000, 5000, 10000] if self.note else [10, 20, 50, 100, 200])
        self.rx = bytearray()
        self.rx_time = 0.0
        self.queue = []         # (channel, returned) waiting to be inserted
        self.reset()

    def reset(self):
        self.counter = 0
        self.events = [(0, 0)] * 5  # newest first
        self.master_enabled = False
        self.enabled_mask = 0
        self.escrow = None      # (channel, returned) held by the note reader

    def add_event(self, a, b):
        self.counter = self.counter % 255 + 1
        self.events = [(a, b)] + self.events[:4]

    def write(self, buf):
        os.write(self.fd, bytes(buf))

    # ---- framing ----
    def feed(self, data):
        now = time.monotonic()
        if self.rx and now - self.rx_time > 0.1:
            self.rx.clear()     # a half frame from a host that went away
        self.rx_time = now
        self.rx += data
        while len(self.rx) >= 2 and len(self.rx) >= self.rx[1] + 5:
            n = self.rx[1] + 5
            frame, self.rx = bytearray(self.rx[:n]), self.rx[n:]
            self.write(frame)   # the bus echo
            if self.args.mute:
                continue
            self.handle_frame(frame)

    def handle_frame(self, frame):
        if frame[0] != self.args.address:
            return
        if self.key:
            decrypt(self.key, frame, 2, len(frame) - 2)
            crc = crc16(frame[0:2] + frame[3:-1])
            if crc != frame[2] | (frame[-1] << 8):
                event("BAD_CRC", frame.hex())
                return
            src = HOST
        else:
            if checksum(frame[:-1]) != frame[-1]:
                event("BAD_CHECKSUM", frame.hex())
                return
            src = frame[2]
        answer = self.command(frame[3], bytes(frame[4:4 + frame[1]]))
        header, data = (0, b"") if answer is None else (5, b"") if answer is False else (0, answer)
        if self.key:
            out = bytearray([src, len(data), 0, header]) + data + b"\0"
            crc = crc16(out[0:2] + out[3:-1])
            out[2], out[-1] = crc & 0xFF, crc >> 8
            encrypt(self.key, out, 2, len(out) - 2)
        else:
            out = bytearray([src, len(data), self.args.address, header]) + data
            out.append(checksum(out))
        self.write(out)

    # ---- commands: None = ACK, False = NAK, bytes = ACK with data ----
    def command(self, header, data):
        if header == 1:
            self.reset()
            event("RESET")
        elif header == 254:
            pass
        elif header == 228 and len(data) == 1:
            self.master_enabled = bool(data[0] & 1)
            event("MASTER_INHIBIT", "off" if self.master_enabled else "on")
        elif header == 231 and len(data) == 2:
            self.enabled_mask = data[0] | (data[1] << 8)
            event("INHIBIT_STATUS", "%04x" % self.enabled_mask)
        elif header == 245:
            return b"Bill Validator" if self.note else b"Coin Acceptor"
        elif header == 244:
            return b"STANDIN"
        elif header == 246:
            return b"DRV"
        elif header in (157, 184) and len(data) == 1 and (header == 157) == self.note:
            return self.channel_id(data[0])
        elif header in (159, 229) and (header == 159) == self.note:
            reply = bytes([self.counter]) + bytes(x for pair in self.events for x in pair)
            self.take_from_queue()
            return reply
        elif header == 154 and self.note and len(data) == 1:
            if self.escrow is None:
                return bytes([254])     # escrow is empty
            channel, returned = self.escrow
            self.escrow = None
            if data[0] == 1 and not returned:
                self.add_event(channel, 0)
                event("STACKED", channel)
            else:
                self.add_event(0, 1)
                event("RETURNED", channel)
        else:
            return False
        return None

    def channel_id(self, channel):
        value = self.values[channel - 1] if 1 <= channel <= len(self.values) else 0
        if value == 0:
            return b"......." if self.note else b"......"
        if self.note:
            return ("EU%04dA" % (value // 100)).encode()
        return ("EU%03dA" % value).encode()

    def accepts(self, channel):
        return (self.master_enabled and 1 <= channel <= len(self.values)
                and self.enabled_mask & (1 << (channel - 1)))

    def take_from_queue(self):
        taken = 0
        while self.queue and taken < 5 and not (self.note and self.escrow):
            channel, returned = self.queue.pop(0)
            taken += 1
            if not self.accepts(channel):
                self.add_event(0, 0 if self.note else 2)    # inhibited
                event("REJECTED", channel)
            elif self.note:
                self.escrow = (channel, returned)
                self.add_event(channel, 1)
                event("ESCROW", channel)
            else:
                self.add_event(channel, 0)
                event("ACCEPTED", channel)

    def control(self, line):
        words = line.split()
        if not words:
            return
        if words[0] == "insert" and len(words) >= 2:
            self.queue += [(int(words[1]), False)] * (int(words[2]) if len(words) > 2 else 1)
        elif words[0] == "return" and len(words) == 2 and self.note:
            self.queue.append((int(words[1]), True))
        elif words[0] == "quit":
            raise SystemExit(0)
        else:
            event("UNKNOWN_COMMAND", line.strip())


def main():
    p = argparse.ArgumentParser(description=__doc__.split("\n")[0])
    p.add_argument("kind", choices=["note", "coin"])
    p.add_argument("--link", required=True, help="host side of the pty pair (the plug-in's PortName)")
    p.add_argument("--address", type=int, help="ccTalk address (default 40 note, 2 coin)")
    p.add_argument("--values", help="channel values in cents, comma separated, 0 = unassigned")
    p.add_argument("--key", help="note: BNV key bytes k0..k5, comma separated (the plug-in's CryptKey)")
    p.add_argument("--mute", action="store_true", help="the device never answers (the bus still echoes)")
    args = p.parse_args()
    if args.address is None:
        args.address = 40 if args.kind == "note" else 2

    dev = args.link + ".device"
    for path in (args.link, dev):
        if os.path.lexists(path):
            os.unlink(path)
    socat = subprocess.Popen(["socat", "pty,raw,echo=0,link=" + args.link, "pty,raw,echo=0,link=" + dev])
    try:
        deadline = time.monotonic() + 10
        while not (os.path.exists(args.link) and os.path.exists(dev)):
            if time.monotonic() > deadline or socat.poll() is not None:
                sys.exit("socat did not make the pty pair")
            time.sleep(0.05)
        fd = os.open(dev, os.O_RDWR | os.O_NOCTTY)
        device = Device(fd, args)
        event("READY", args.link)
        inputs = [fd, sys.stdin.fileno()]
        while socat.poll() is None:
            r, _, _ = select.select(inputs, [], [], 0.5)
            if fd in r:
                device.feed(os.read(fd, 512))
            if sys.stdin.fileno() in r:
                line = sys.stdin.readline()
                if not line:
                    inputs.remove(sys.stdin.fileno())
                else:
                    device.control(line)
        sys.exit("socat ended")
    finally:
        socat.terminate()
        socat.wait()
        for path in (args.link, dev):
            if os.path.lexists(path):
                os.unlink(path)


if __name__ == "__main__":
    main()
