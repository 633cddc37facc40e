#!/usr/bin/env python3
"""Stand-in for a NetApp ONTAP storage system: answers the sensor's ZAPI calls from a data file.

python3 stubs/ontap_standin.py DATA.json PORT [CERT.pem]  (HTTPS with a PEM of certificate and key)"""
import base64, http.server, json, ssl, sys
import xml.etree.ElementTree as ET

data = json.load(open(sys.argv[1]))
login = 'Basic ' + base64.b64encode(('%s:%s' % (data['user'], data['password'])).encode()).decode()


def add(parent, *path, **values):
    for tag in path:
        parent = ET.SubElement(parent, tag)
    for name, value in values.items():
        ET.SubElement(parent, name).text = value
    return parent


class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        api = ET.fromstring(self.rfile.read(int(self.headers['Content-Length'])))[0]
        if self.headers['Authorization'] != login:
            self.send_response(401)
            self.send_header('WWW-Authenticate', 'Basic')
            return self.end_headers()
        name, uuid = api.tag.split('}')[-1], api.findtext('{*}instance-uuids/{*}instance-uuid')
        results = ET.Element('results', status='passed')
        if name == 'system-get-version':
            add(results, 'version-tuple', 'system-version-tuple', **data['version'])
        elif name == 'system-get-ontapi-version':
            add(results, **data['ontapi'])
        elif name == 'perf-object-get-instances' and api.findtext('{*}objectname') == 'nic_common' and uuid in data['nics']:
            counters = add(results, 'instances', 'instance-data', 'counters')
            for counter, value in data['nics'][uuid].items():
                add(counters, 'counter-data', name=counter, value=value)
        else:
            results.attrib = {'status': 'failed', 'reason': 'Unknown instance ' + uuid if uuid else 'Unknown API ' + name}
        reply = ('<netapp version="1.0" xmlns="http://www.netapp.com/filer/admin">%s</netapp>' % ET.tostring(results, 'unicode')).encode()
        self.send_response(200)
        self.end_headers()
        self.wfile.write(reply)


server = http.server.ThreadingHTTPServer(('127.0.0.1', int(sys.argv[2])), Handler)
if len(sys.argv) > 3:
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(sys.argv[3])
    server.socket = context.wrap_socket(server.socket, server_side=True)
print('serving on 127.0.0.1:%d' % server.server_address[1], flush=True)
server.serve_forever()
