# Stand-in for the McBrowser engine: serves only what the launcher relies on, with Python's
# standard library alone.
import os
import sys
import webbrowser
from http.server import BaseHTTPRequestHandler, HTTPServer

PANEL_URL = "http://127.0.0.1:4000/"
# The launcher reads this exit code as "the port is taken" (its PortInUseExitCode).
PORT_IN_USE_EXIT_CODE = 98


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/api/health":
            body, kind = b'{"ok": true}', "application/json"
        elif self.path == "/":
            body = "<!doctype html><title>McBrowser</title><h1>Panel de McBrowser</h1>".encode("utf-8")
            kind = "text/html; charset=utf-8"
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    try:
        server = HTTPServer(("127.0.0.1", 4000), Handler)
    except OSError as e:
        print("No se pudo abrir el puerto 4000: %s" % e, file=sys.stderr)
        return PORT_IN_USE_EXIT_CODE
    print("Motor de McBrowser escuchando en %s (%s)" % (PANEL_URL, sys.executable))
    # On restart the launcher sets MCB_NO_BROWSER and opens the panel itself.
    if not os.environ.get("MCB_NO_BROWSER"):
        print("Abriendo el panel: " + PANEL_URL)
        webbrowser.open(PANEL_URL)
    server.serve_forever()


if __name__ == "__main__":
    sys.exit(main())
