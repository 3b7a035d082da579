#!/usr/bin/env python3
# Stands in for an LPD printer device (RFC 1179 receiver): acknowledges the receive-job command, the control file and
# the data file subcommands, and saves both files of each job in a sub-folder <time>-<n>-<queue> of the folder (made
# under a ".part" name and renamed when the connection ends). A data file whose announced size never arrives (Windows
# announces a huge size when it does not know it) ends when the sender closes the connection.
# Usage: lpd_printer.py <port> <folder>
import os
import socketserver
import sys
import time

sys.dont_write_bytecode = True
from raw_printer import counter, serve


class LpdHandler(socketserver.StreamRequestHandler):
    def ack(self):
        self.wfile.write(b"\0")
        self.wfile.flush()

    def handle(self):
        line = self.rfile.readline()
        if not line or line[0] != 2:
            return
        queue = line[1:].strip().decode("latin-1")
        job_folder = os.path.join(self.server.folder, "%d-%d-%s" % (int(time.time()), next(counter), queue))
        os.makedirs(job_folder + ".part")
        self.ack()
        while True:
            line = self.rfile.readline()
            if not line:
                break
            if line[0] not in (2, 3):
                break
            size, name = line[1:].strip().decode("latin-1").split(" ", 1)
            self.ack()
            complete = self.save(os.path.join(job_folder + ".part", name), int(size))
            if not complete:
                break
            if self.rfile.read(1) != b"\0":
                break
            self.ack()
        os.rename(job_folder + ".part", job_folder)

    def save(self, path, size):
        remaining = size
        with open(path, "wb") as output:
            while remaining > 0:
                data = self.rfile.read1(min(remaining, 65536))
                if not data:
                    return False
                output.write(data)
                remaining -= len(data)
        return True


if __name__ == "__main__":
    serve(LpdHandler)
