#!/usr/bin/env python3
"""panel.py - stand-in for a Nornerex fire panel (a device that is not here).

A small Modbus slave serving holding registers (FC3, FC16) and input
registers (FC4) over Modbus TCP and/or Modbus RTU on a serial device (pty).
No register map is built in: values come from the JSON file given by --regs,
re-read whenever its mtime (or size) changes, e.g.
    {"holding": {"32": 1, "0x200": 2}, "input": {"33": 5}}
(keys decimal or 0x hex, values 0..65535 or negative int16; others read 0).
FC16 writes are kept in memory (overriding the file for those addresses until
the file changes again) and, with --writes FILE, appended there as JSON lines.

RTU answers only --unit N (default 1), other units get no reply (time-out).
TCP answers any unit id (a TCP device answers its own connection).
Exceptions: 01 for other function codes, 02 when the count is 0 or > 125
(FC3/4) / > 123 (FC16) or the range passes 0xFFFF, 03 for a short or
inconsistent request.

Usage: python3 stubs/panel.py --tcp 127.0.0.1:15020 --regs /tmp/regs.json
       python3 stubs/panel.py --rtu /tmp/ptyB --unit 1 --regs /tmp/regs.json
Prints "panel: listening ..." once ready; runs until killed.
"""
import argparse, json, os, select, socketserver, struct, sys, threading, time, tty

lock = threading.Lock()
state = {"mtime": None, "holding": {}, "input": {}}
args = None


def load():
    """(Re-)read the --regs file if its mtime changed; drops FC16 writes then."""
    if not args.regs:
        return
    try:
        st = os.stat(args.regs)
        mtime = (st.st_mtime_ns, st.st_size)
        if mtime == state["mtime"]:
            return
        with open(args.regs) as f:
            data = json.load(f)
    except (OSError, ValueError) as e:
        print("panel: cannot read %s: %s" % (args.regs, e), file=sys.stderr, flush=True)
        return
    state["mtime"] = mtime
    for table in ("holding", "input"):
        state[table] = {int(k, 0): int(v) & 0xFFFF for k, v in data.get(table, {}).items()}


def crc16(data):
    crc = 0xFFFF
    for b in data:
        crc ^= b
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return struct.pack("<H", crc)


def handle(pdu):
    """Request PDU -> reply PDU."""
    fc = pdu[0]
    if fc not in (3, 4, 16):
        return bytes([fc | 0x80, 1])
    if len(pdu) < 5:
        return bytes([fc | 0x80, 3])
    start, count = struct.unpack(">HH", pdu[1:5])
    limit = 123 if fc == 16 else 125
    if count == 0 or count > limit or start + count > 0x10000:
        return bytes([fc | 0x80, 2])
    if fc == 16 and (len(pdu) < 6 + 2 * count or pdu[5] != 2 * count):
        return bytes([fc | 0x80, 3])
    with lock:
        load()
        if fc == 16:
            values = struct.unpack(">%dH" % count, pdu[6:6 + 2 * count])
            for i, v in enumerate(values):
                state["holding"][start + i] = v
            if args.writes:
                with open(args.writes, "a") as f:
                    f.write(json.dumps({"time": time.time(), "start": start, "values": list(values)}) + "\n")
            return pdu[:5]
        table = state["holding" if fc == 3 else "input"]
        regs = [table.get(start + i, 0) for i in range(count)]
    return bytes([fc, 2 * count]) + struct.pack(">%dH" % count, *regs)


class TcpHandler(socketserver.BaseRequestHandler):
    def recv(self, n):
        buf = b""
        while len(buf) < n:
            chunk = self.request.recv(n - len(buf))
            if not chunk:
                raise EOFError
            buf += chunk
        return buf

    def handle(self):
        try:
            while True:
                tid, proto, length, unit = struct.unpack(">HHHB", self.recv(7))
                if proto != 0 or not 2 <= length <= 254:
                    return  # not Modbus: drop the connection
                pdu = self.recv(length - 1)
                reply = handle(pdu)
                self.request.sendall(struct.pack(">HHHB", tid, 0, len(reply) + 1, unit) + reply)
        except (EOFError, OSError):
            pass


def rtu_expected(buf):
    """Length of the request frame that starts buf, None while unknown."""
    if len(buf) >= 7 and buf[1] == 16:
        return 9 + buf[6]
    return 8 if len(buf) >= 2 and buf[1] != 16 else None


def serve_rtu(fd):
    buf = b""
    while True:
        ready, _, _ = select.select([fd], [], [], 0.02)
        if ready:
            buf += os.read(fd, 512)
            need = rtu_expected(buf)
            if need is None or len(buf) < need:
                continue
            frame, buf = buf[:need], buf[need:]
        elif buf:
            frame, buf = buf, b""  # 20 ms of silence ends a frame
        else:
            continue
        if len(frame) < 4 or crc16(frame[:-2]) != frame[-2:] or frame[0] != args.unit:
            continue  # bad CRC or another unit: no reply
        reply = bytes([args.unit]) + handle(frame[1:-2])
        os.write(fd, reply + crc16(reply))


def main():
    global args
    p = argparse.ArgumentParser(description="Modbus slave standing in for a Nornerex fire panel")
    p.add_argument("--tcp", metavar="HOST:PORT", help="serve Modbus TCP")
    p.add_argument("--rtu", metavar="DEVICE", help="serve Modbus RTU on a serial device / pty")
    p.add_argument("--unit", type=int, default=1, help="RTU unit id (default 1)")
    p.add_argument("--regs", metavar="FILE", help="JSON register values, re-read on change")
    p.add_argument("--writes", metavar="FILE", help="append FC16 writes as JSON lines")
    args = p.parse_args()
    if not (args.tcp or args.rtu):
        p.error("give --tcp and/or --rtu")
    with lock:
        load()
    where = []
    if args.tcp:
        host, port = args.tcp.rsplit(":", 1)
        socketserver.ThreadingTCPServer.allow_reuse_address = True
        socketserver.ThreadingTCPServer.daemon_threads = True
        server = socketserver.ThreadingTCPServer((host, int(port)), TcpHandler)
        threading.Thread(target=server.serve_forever, daemon=True).start()
        where.append("tcp %s:%d" % server.server_address[:2])
    if args.rtu:
        fd = os.open(args.rtu, os.O_RDWR | os.O_NOCTTY)
        tty.setraw(fd)
        threading.Thread(target=serve_rtu, args=(fd,), daemon=True).start()
        where.append("rtu %s unit %d" % (args.rtu, args.unit))
    print("panel: listening on " + ", ".join(where), flush=True)
    while True:
        time.sleep(3600)


if __name__ == "__main__":
    main()
