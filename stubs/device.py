#!/usr/bin/env python3
"""Stand-in for the serial display module, on a pseudo-terminal: its running firmware, its old
bootloader and its new bootloader console, as the program talks to them. Prints the port's path
first, then runs until it is killed."""
import argparse, os, select, sys, termios, time, tty

SOH, EOT, ACK, NAK = 0x01, 0x04, 0x06, 0x15
TRIGGER = bytes([0xFE, 0xFC, 0x4D, 0x4F, 0x75, 0x6E])

p = argparse.ArgumentParser()
p.add_argument("--id", type=int, default=66)
p.add_argument("--rev", type=int, default=5)
p.add_argument("--baud", type=int, default=19200)
p.add_argument("--old-bootloader", action="store_true")
p.add_argument("--in-bootloader", action="store_true")
p.add_argument("--nak", action="store_true", help="refuses every XModem packet")
p.add_argument("--save", help="file that gets each firmware image received")
p.add_argument("--link", help="symlink to the port, e.g. /dev/ttyUSB0")
args = p.parse_args()

master, slave = os.openpty()
tty.setraw(slave)
port = os.ttyname(slave)
os.close(slave)
if args.link:
    if os.path.lexists(args.link):
        os.remove(args.link)
    os.symlink(port, args.link)
print(port, flush=True)

speed = getattr(termios, "B%d" % args.baud)
pending = bytearray()


def fill():
    """Waits for bytes from the program; gives the port's speed they came at."""
    while True:
        select.select([master], [], [])
        try:
            now = termios.tcgetattr(master)[5]
            pending.extend(os.read(master, 4096))
            return now
        except OSError:  # EIO while the program has the port closed
            time.sleep(0.05)


def take(n):
    while len(pending) < n:
        fill()
    data = bytes(pending[:n])
    del pending[:n]
    return data


def send(data):
    os.write(master, bytes(data))


def crc16(data):
    crc = 0
    for b in data:
        crc ^= b << 8
        for _ in range(8):
            crc = (crc << 1) ^ 0x1021 if crc & 0x8000 else crc << 1
    return crc & 0xFFFF


def receive():
    """XModem-CRC: packets until EOT, gives the data."""
    data, number = bytearray(), 1
    while True:
        b = take(1)[0]
        if b == EOT:
            send([ACK])
            return bytes(data)
        if b != SOH:
            continue
        packet = take(132)
        if not args.nak and packet[0] == number & 0xFF and packet[1] == 0xFF - packet[0] and crc16(packet[2:130]) == packet[130] << 8 | packet[131]:
            data += packet[2:130]
            number += 1
            send([ACK])
        else:
            send([NAK])


def firmware():
    """Answers ID and revision at the module's speed, returns when the trigger restarts it.
    The trigger counts at any speed: the program may have reopened the port at 115200 before it is read."""
    seen = b""
    pending.clear()  # what came while it started is lost
    while True:
        at_speed = fill() == speed
        for b in take(len(pending)):
            seen = (seen + bytes([b]))[-6:]
            if seen == TRIGGER:
                time.sleep(0.5)
                send(b"B" if args.old_bootloader else b">")
                return
            elif at_speed and seen.endswith(b"\xfe\x37"):
                send([args.id])
            elif at_speed and seen.endswith(b"\xfe\x36"):
                send([args.rev])


def old_bootloader():
    while take(1) != b"\xfe" or take(1) != b"\xdc":
        pass
    take(9)  # 00 id 85 06 30 len-lo len-hi 00 00
    receive()


def new_bootloader():
    """The console: returns on S, which starts the firmware received."""
    line = b""
    while True:
        c = take(1)
        if c == b"S":
            return
        if c != b"\r":
            line += c
        elif line == b"V":
            send([13, 10, args.id, args.rev, 13, ord(">")])
        elif line == b"U":
            send(b"C")
            image = receive()
            args.rev = image[0]
            if args.save:
                with open(args.save, "wb") as f:
                    f.write(image)
            send(b"\r\nOK\r\n>")
        else:
            send(b"\r\n>")
        if c == b"\r":
            line = b""


if not args.in_bootloader:
    firmware()
while True:
    if args.old_bootloader:
        old_bootloader()
        args.old_bootloader = False
    new_bootloader()
    firmware()
