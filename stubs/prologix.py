#!/usr/bin/env python3
"""Stand-in for a Prologix GPIB-USB adapter with instruments at GPIB addresses 5 and 22.

It serves a pseudo-terminal linked as the first free /dev/ttyUSB<n>, prints that name, and runs
until it is ended; whoever ends it removes the link. Instruments answer *IDN? with an identity
that names their address and stay silent to anything else.
"""
import os
import pty
import tty

INSTRUMENTS = (5, 22)

master, slave = pty.openpty()
tty.setraw(slave)
n = 0
while os.path.lexists('/dev/ttyUSB%d' % n):
    n += 1
port = '/dev/ttyUSB%d' % n
os.symlink(os.ttyname(slave), port)
print(port, flush=True)

address, automatic, pending, received = None, False, {}, b''
while True:
    received += os.read(master, 1024)
    while b'\n' in received:
        line, received = received.split(b'\n', 1)
        line = line.decode('ascii', 'replace').strip()
        if line.startswith('++'):
            command, _, argument = line[2:].partition(' ')
            if command == 'addr':
                address = int(argument)
            elif command == 'auto':
                automatic = argument == '1'
            elif command == 'read' and address in pending:
                os.write(master, pending.pop(address))
        elif address in INSTRUMENTS and line == '*IDN?':
            reply = ('STAND-IN INSTRUMENTS,GPIB %d,0,1.0\n' % address).encode('ascii')
            if automatic:
                os.write(master, reply)
            else:
                pending[address] = reply
