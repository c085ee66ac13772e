#!/usr/bin/env python3
# Substituto do servidor do portal (portal.example), que nao se alcanca daqui.
# Serve em 127.0.0.1 o zip do Moonlight que o instalador baixa:
#   python3 stubs/portal.py PORTA  e  DALTAVEL_API=http://127.0.0.1:PORTA
import http.server, io, os, sys, zipfile

# Substituto do Moonlight.exe: anota os argumentos em moonlight.log ao lado dele
MOONLIGHT = '#!/bin/sh\n# substituto do Moonlight\necho "$@" >> "$(dirname "$0")/moonlight.log"\n'

buf = io.BytesIO()
with zipfile.ZipFile(buf, 'w', zipfile.ZIP_STORED) as z:
    # dentro de uma pasta, como no zip portatil; o enchimento passa dos 10 MB
    z.writestr('MoonlightPortable-x64/Moonlight.exe', MOONLIGHT)
    z.writestr('MoonlightPortable-x64/dados.bin', os.urandom(11 * 1024 * 1024))
ZIP = buf.getvalue()


class Portal(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path != '/agent/drivers/moonlight-portable-x64.zip':
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header('Content-Type', 'application/zip')
        self.send_header('Content-Length', str(len(ZIP)))
        self.end_headers()
        self.wfile.write(ZIP)


http.server.ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Portal).serve_forever()
