# Stand-in for the update server, which can't be had here.
# python3 stubs/update_server.py PORT DIR: GET /Profile.zip answers DIR/Profile.xml zipped; any
# other GET answers the JSON that tells of it (result, version, url, hash, size).
import hashlib, http.server, io, json, os, sys, zipfile
import xml.etree.ElementTree as ET

port, folder = int(sys.argv[1]), sys.argv[2]


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        profile = os.path.join(folder, "Profile.xml")
        buffer = io.BytesIO()
        with zipfile.ZipFile(buffer, "w") as archive:
            archive.write(profile, "Profile.xml")
        data = buffer.getvalue()
        if self.path != "/Profile.zip":
            data = json.dumps({"result": "OK", "version": ET.parse(profile).findtext("Version"),
                               "url": "http://localhost:%d/Profile.zip" % port,
                               "hash": hashlib.sha256(data).hexdigest(), "size": len(data)}).encode()
        self.send_response(200)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


http.server.HTTPServer(("localhost", port), Handler).serve_forever()
