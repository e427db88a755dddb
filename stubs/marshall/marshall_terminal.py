#!/usr/bin/env python3
"""Stand-in for the Nayax cashless card terminal that 021 (payment-device-nayaxmarshall) drives:
a terminal speaking the Marshall link protocol over RS232, carrying MDB cashless answers in
function 0x80. Written from 021's MarshallProtocol / MarshallPacket / MDB code only.

It makes a pseudo-terminal pair with socat; the host side is the symlink given by --link (the
plug-in's CommPort). Then it drives the handshake (Reset -> the host's FirmwareInfo -> Config),
acknowledges every packet that asks for it, answers keep-alives and the MDB commands, computing
every frame and its CRC-16/XMODEM.

Control input (stdin, one word a line):
  approve | deny   answer vend requests so from now on (also answers one that is waiting)
  hold             let vend requests wait (card not presented) until approve/deny
  silent | talk    stop answering anything / come back (starts over with Reset)
  quit
Events are printed on stdout, one a line: "EVENT <NAME> [value]".
"""
import argparse, os, select, signal, subprocess, sys, time

TERM_ADDR, PERIPH_ADDR = 0x3600, 0x3001
F_RESPONSE, F_RESET, F_FWINFO, F_CONFIG, F_KEEPALIVE, F_MDB = 0x00, 0x01, 0x05, 0x06, 0x07, 0x80


def crc16(buf):
    crc = 0
    for b in buf:
        crc ^= b << 8
        for _ in range(8):
            crc = ((crc << 1) ^ 0x1021) if crc & 0x8000 else crc << 1
            crc &= 0xFFFF
    return crc


def frame(options, pid, src, dst, func, data=b""):
    body = bytes([options, pid]) + src.to_bytes(2, "little") + dst.to_bytes(2, "little") + bytes([func]) + bytes(data)
    head = (len(body) + 2).to_bytes(2, "little") + body
    return head + crc16(head).to_bytes(2, "little")


def event(name, value=""):
    print(("EVENT %s %s" % (name, value)).strip(), flush=True)


class Terminal:
    def __init__(self, fd, args):
        self.fd, self.args = fd, args
        self.mode = args.mode
        self.rx = b""
        self.silent = False
        self.start_over()

    # ---- link layer ----
    def start_over(self):
        self.linked = False
        self.next_reset = 0.0
        self.last_host = time.monotonic()
        self.outq = []          # MDB answers waiting to go out
        self.inflight = None    # [frame-less packet data, id, attempts, deadline]
        self.mdb = "inactive"
        self.approved = False
        self.amount = 0
        self.decision_at = None

    def write(self, buf):
        try:
            os.write(self.fd, buf)
        except BlockingIOError:
            pass

    def send_reset(self):
        self.write(frame(0, 0, TERM_ADDR, PERIPH_ADDR, F_RESET))

    def send_config(self):
        a = self.args
        data = (a.protocol.to_bytes(2, "little") + bytes([1]) + a.keepalive_ms.to_bytes(4, "little") + bytes([0])
                + a.country.to_bytes(3, "little") + a.currency.to_bytes(3, "little") + bytes([a.decimals])
                + a.serial.encode("ascii")[:16].ljust(16, b"\0") + (512).to_bytes(2, "little"))
        self.my_id = a.config_id
        self.write(frame(0, self.my_id, TERM_ADDR, PERIPH_ADDR, F_CONFIG, data))
        self.my_id = (self.my_id + 1) & 0xFF
        self.linked = True
        self.last_host = time.monotonic()
        self.mdb = "disabled"
        event("CONNECTED")

    def queue_mdb(self, data):
        self.outq.append(bytes(data))

    def pump_out(self, now):
        if self.inflight and now >= self.inflight[3]:
            if self.inflight[2] >= 3:
                event("LINK_LOST", "no ACK for MDB answer")
                self.start_over()
                return
            self.transmit(now)
        if not self.inflight and self.outq:
            self.inflight = [self.outq.pop(0), self.my_id, 0, 0.0]
            self.my_id = (self.my_id + 1) & 0xFF
            self.transmit(now)

    def transmit(self, now):
        data, pid, attempts, _ = self.inflight
        self.write(frame(0x01 | (attempts << 2), pid, TERM_ADDR, PERIPH_ADDR, F_MDB, data))
        self.inflight[2] += 1
        self.inflight[3] = now + 1.5

    def on_frame(self, buf, now):
        length = buf[0] | buf[1] << 8
        if crc16(buf[:length]) != (buf[length] | buf[length + 1] << 8):
            event("BAD_CRC")
            return
        options, pid = buf[2], buf[3]
        src, dst, func = buf[4] | buf[5] << 8, buf[6] | buf[7] << 8, buf[8]
        data = buf[9:length]
        if not self.linked:
            if func == F_FWINFO and len(data) >= 6:
                strings = data[6:].split(b"\0")
                event("FIRMWARE_INFO", "protocol=%d model=%s serial=%s version=%s" % (
                    data[0] | data[1] << 8, strings[0].decode(), strings[1].decode(), strings[2].decode()))
                self.send_config()
            return
        self.last_host = now
        if func == F_RESPONSE:
            if self.inflight and pid == self.inflight[1]:
                if data[:1] != b"\0":
                    event("NACK", data.hex())
                self.inflight = None
            return
        if options & 0x01:
            code = 4 if src != PERIPH_ADDR else 5 if dst != TERM_ADDR else 0
            self.write(frame(0, pid, TERM_ADDR, PERIPH_ADDR, F_RESPONSE, bytes([code])))
        if func == F_MDB and data:
            self.on_mdb(data, now)

    # ---- MDB cashless reader ----
    def on_mdb(self, d, now):
        cmd = d[0]
        if cmd == 0x10:                                   # RESET
            self.mdb, self.decision_at = "disabled", None
            event("MDB_RESET")
            self.queue_mdb([0x00])                        # JUST RESET
        elif cmd == 0x14 and len(d) >= 2:                 # READER enable/disable
            self.mdb = "enabled" if d[1] else "disabled"
            self.decision_at = None
            event("READER_ENABLE" if d[1] else "READER_DISABLE")
        elif cmd == 0x13 and len(d) >= 2:
            sub = d[1]
            if sub == 0x00 and len(d) >= 4:              # VEND REQUEST amount (LSB first)
                amount = d[2] | d[3] << 8
                if self.mdb not in ("enabled", "session"):
                    event("OUT_OF_SEQUENCE", "vend request while " + self.mdb)
                    self.queue_mdb([0x0B])
                    return
                self.mdb, self.amount, self.approved = "vend", amount, False
                event("VEND_REQUEST", amount)
                self.decision_at = None if self.mode == "hold" else now + self.args.delay_ms / 1000.0
            elif sub == 0x01:                             # VEND CANCEL
                if self.mdb == "vend" and not self.approved:
                    self.mdb, self.decision_at = "session", None
                    event("VEND_CANCEL", self.amount)
                    self.queue_mdb([0x06])                # VEND DENIED
            elif sub == 0x02:                             # VEND SUCCESS: the card is charged
                if self.mdb == "vend" and self.approved:
                    event("VEND_SUCCESS", self.amount)
                self.mdb = "session"
            elif sub == 0x03:                             # VEND FAILURE: the approval is voided
                if self.mdb == "vend" and self.approved:
                    event("VEND_FAILURE", self.amount)
                self.mdb = "session"
            elif sub == 0x04:                             # SESSION COMPLETE
                event("SESSION_COMPLETE")
                self.mdb = "enabled"
                self.queue_mdb([0x07])                    # END SESSION
        else:
            event("MDB_UNKNOWN", d.hex())

    def decide(self, approve):
        self.decision_at = None
        if approve:
            self.approved = True
            event("VEND_APPROVED", self.amount)
            self.queue_mdb([0x05, self.amount & 0xFF, self.amount >> 8])
        else:
            self.mdb = "session"
            event("VEND_DENIED", self.amount)
            self.queue_mdb([0x06])

    # ---- loop ----
    def tick(self, now):
        if self.silent:
            return
        if not self.linked:
            if now >= self.next_reset:
                self.send_reset()
                self.next_reset = now + 2.0
            return
        if now - self.last_host > 3 * self.args.keepalive_ms / 1000.0 + 5:
            event("LINK_LOST", "host silent")
            self.start_over()
            return
        if self.decision_at is not None and now >= self.decision_at and self.mdb == "vend":
            self.decide(self.mode == "approve")
        self.pump_out(now)

    def on_bytes(self, chunk, now):
        if self.silent:
            return
        if self.rx and now - self.rx_at > 0.5:           # drop a stale partial frame
            self.rx = b""
        if not self.rx:
            self.rx_at = now
        self.rx += chunk
        while len(self.rx) >= 2:
            n = (self.rx[0] | self.rx[1] << 8) + 2
            if n < 11 or n > 1024:
                self.rx = b""
                break
            if len(self.rx) < n:
                break
            buf, self.rx = self.rx[:n], self.rx[n:]
            self.rx_at = now
            self.on_frame(buf, now)

    def command(self, word):
        if word in ("approve", "deny", "hold"):
            self.mode = word
            event("MODE", word)
            if word != "hold" and self.mdb == "vend" and not self.approved and self.decision_at is None:
                self.decide(word == "approve")
        elif word == "silent":
            self.silent = True
            event("SILENT")
        elif word == "talk":
            self.silent = False
            self.start_over()
            event("TALK")
        elif word == "quit":
            raise SystemExit(0)


def main():
    p = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    p.add_argument("--link", required=True, help="host side of the pty pair (the plug-in's CommPort)")
    p.add_argument("--mode", choices=["approve", "deny", "hold"], default="approve")
    p.add_argument("--delay-ms", type=int, default=500, help="time the card takes to be presented")
    p.add_argument("--keepalive-ms", type=int, default=1000)
    p.add_argument("--decimals", type=int, default=2)
    p.add_argument("--protocol", type=int, default=2)
    p.add_argument("--country", type=int, default=250)
    p.add_argument("--currency", type=int, default=978)
    p.add_argument("--serial", default="0123456789ABCDEF")
    p.add_argument("--config-id", type=int, default=0x10)
    args = p.parse_args()

    dev = args.link + ".terminal"
    for path in (args.link, dev):
        if os.path.lexists(path):
            os.unlink(path)
    socat = subprocess.Popen(["socat", "pty,raw,echo=0,link=" + args.link, "pty,raw,echo=0,link=" + dev])
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    try:
        deadline = time.monotonic() + 5
        while not (os.path.exists(args.link) and os.path.exists(dev)):
            if time.monotonic() > deadline or socat.poll() is not None:
                sys.exit("socat did not make the pty pair")
            time.sleep(0.05)
        fd = os.open(dev, os.O_RDWR | os.O_NOCTTY | os.O_NONBLOCK)
        term = Terminal(fd, args)
        event("READY", args.link)
        inputs = [fd, sys.stdin.fileno()]
        while socat.poll() is None:
            r, _, _ = select.select(inputs, [], [], 0.02)
            now = time.monotonic()
            if fd in r:
                try:
                    chunk = os.read(fd, 1024)
                except (BlockingIOError, OSError):
                    chunk = b""
                if chunk:
                    term.on_bytes(chunk, now)
            if sys.stdin.fileno() in r:
                line = sys.stdin.readline()
                if not line:
                    inputs.remove(sys.stdin.fileno())
                elif line.strip():
                    term.command(line.strip().lower())
            term.tick(now)
        sys.exit("socat ended")
    finally:
        socat.terminate()
        socat.wait()
        for path in (args.link, dev):
            if os.path.lexists(path):
                os.unlink(path)


if __name__ == "__main__":
    main()
