#!/usr/bin/env python3
# Stand-in for Desktop Rain's licence server (https://licence-server.example/), which the program
# asks for the withdrawn key ids and, with a licence key, for updates. The real one can't be had
# here, so this one listens on 127.0.0.1 and, like any licence server's stand-in, refuses every
# request (403), printing each request line to stdout. Point the program at it with
#   DESKTOP_RAIN_LICENCE_SERVER=http://127.0.0.1:8765/
# Usage: licence_server.py [port]   (default 8765)
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

BODY = b"refused: local stand-in for the licence server\n"


class Refuse(BaseHTTPRequestHandler):
    def refuse(self):
        self.send_response(403)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(BODY)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(BODY)

    do_GET = do_POST = do_PUT = do_DELETE = do_HEAD = refuse

    def log_message(self, format, *args):
        # send_response logs '"<request line>" 403 -'; stdout, so a run can keep it.
        print(format % args, flush=True)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    server = ThreadingHTTPServer(("127.0.0.1", port), Refuse)
    print(f"licence server stand-in on http://127.0.0.1:{port}/ (refuses everything)", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
