#!/usr/bin/env python3
# Stand-in for the STM32 board: its web server behind the USB virtual COM port, on a pseudo-terminal
# linked as /dev/ttyACM0. It speaks Program.cs's side of the serial protocol: frames 0x04, command,
# connection, payload, 0x17; payloads encoded 4 bytes to 5 as Encode45b does.
import os, re, signal, sys, tty

LINK = "/dev/ttyACM0"
ESCAPED = (0x04, 0x0A, 0x0D, 0x17, 0x1B)
GOT = {0x00: "request chunk", 0x02: "connect", 0x03: "close (browser closed)", 0x05: "ack", 0x06: "nak"}
SENT = {0x00: "data", 0x02: "close", 0x03: "ack"}


def encode45b(data):
	out = bytearray()
	for i in range(0, len(data), 4):
		header = 0x40
		for k in range(4):
			c = data[i + k] if i + k < len(data) else 0x7E
			if c & 0x80:
				header |= 0x08 >> k
			c &= 0x7F
			if c in ESCAPED:
				out += bytes((0x1B, c ^ 0x7F))
			else:
				out.append(c)
		if i + 4 >= len(data):
			header |= (len(data) & 3) << 4
		out.append(header)
	return bytes(out)


def decode4b5(encoded):
	raw = bytearray()
	it = iter(encoded)
	for c in it:
		raw.append(next(it, 0) ^ 0x7F if c == 0x1B else c)
	out = bytearray()
	for i in range(0, len(raw) - 4, 5):
		header = raw[i + 4]
		group = bytes(raw[i + k] | (0x80 if header & (0x08 >> k) else 0) for k in range(4))
		out += group[:(header >> 4) & 3 or 4]
	return bytes(out)


def crc16(data):
	crc = 0xFFFF
	for b in data:
		crc ^= b
		for _ in range(8):
			crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
	return crc


def send(master, command, connection, payload=b""):
	print("board: sent %02X %s, connection %d, %d bytes" % (command, SENT[command], connection, len(payload)), flush=True)
	os.write(master, bytes((0x04, command, connection)) + payload + b"\x17")


def answer(master, connection, request):
	head, _, body = request.partition(b"\r\n\r\n")
	method, path = head.split(b" ")[:2]
	page = "<HTML><HEAD><META http-equiv='refresh' content='5'><TITLE>Board</TITLE></HEAD><BODY>%s %s, %d bytes of body</BODY></HTML>" % (method.decode(), path.decode(), len(body))
	response = ("HTTP/1.1 200 OK\r\nConnection: close\r\nContent-Length: %d\r\nContent-Type: text/html\r\n\r\n%s" % (len(page), page)).encode()
	for i in range(0, len(response), 505):
		encoded = encode45b(response[i:i + 505])
		send(master, 0x00, connection, encoded + b"%04X" % crc16(encoded))
	send(master, 0x02, connection)


def whole(request):
	head, ended, body = request.partition(b"\r\n\r\n")
	length = re.search(rb"(?i)\r\ncontent-length:\s*(\d+)", head)
	return ended and len(body) >= (int(length.group(1)) if length else 0)


def handle(master, frame, requests):
	command, connection, payload = frame[0], frame[1], frame[2:]
	print("board: got %02X %s, connection %d, %d bytes" % (command, GOT.get(command, "unknown"), connection, len(payload)), flush=True)
	if command == 0x02:
		requests[connection] = b""
	elif command == 0x00:
		requests[connection] = requests.get(connection, b"") + decode4b5(payload)
		send(master, 0x03, connection)
		if whole(requests[connection]):
			answer(master, connection, requests.pop(connection))


def main():
	master, slave = os.openpty()
	tty.setraw(slave)
	os.symlink(os.ttyname(slave), LINK)
	signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
	print("board: plugged in on %s" % LINK, flush=True)
	requests, frame = {}, None
	try:
		while True:
			for b in os.read(master, 4096):
				if b == 0x04:
					frame = bytearray()
				elif b == 0x17 and frame is not None:
					handle(master, bytes(frame), requests)
					frame = None
				elif frame is not None:
					frame.append(b)
	finally:
		os.remove(LINK)


main()
