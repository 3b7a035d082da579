#!/usr/bin/env python3
# Stands in for a RAW (port 9100 style) printer device: accepts connections on a loopback port and saves everything
# received on one connection to a file <time>-<n>.prn in the folder (written under a ".part" name and renamed when the
# connection ends). lpd_printer.py serves the same way.
# Usage: raw_printer.py <port> <folder>
import itertools
import os
import socketserver
import sys
import time

counter = itertools.count(1)


class RawHandler(socketserver.BaseRequestHandler):
    def handle(self):
        name = os.path.join(self.server.folder, "%d-%d.prn" % (int(time.time()), next(counter)))
        with open(name + ".part", "wb") as output:
            while True:
                data = self.request.recv(65536)
                if not data:
                    break
                output.write(data)
        os.rename(name + ".part", name)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def serve(handler):
    port, folder = int(sys.argv[1]), sys.argv[2]
    os.makedirs(folder, exist_ok=True)
    server = Server(("127.0.0.1", port), handler)
    server.folder = folder
    server.serve_forever()


if __name__ == "__main__":
    serve(RawHandler)
