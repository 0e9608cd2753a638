#!/usr/bin/env python3
"""Stand-in for the maker's update website, for trying updates on this machine.

It publishes a package with a feed signed by the development key beside this file
(signing-key.pem, the private half of WelsaVio.UpdateHelper/update-public-key.xml) and serves
both over HTTPS on 127.0.0.1. Python 3's standard library and the openssl command only.

  update_site.py publish PACKAGE.exe VERSION [NOTES]
  update_site.py serve [PORT]

The feed is latest.json as the program reads it: {"payload": base64 of the UTF-8 JSON
release, "signature": base64 of its RSA SHA-256 (PKCS#1 v1.5) signature}. The package
address in it is https://localhost:PORT/NAME, with PORT from UPDATE_SITE_PORT (8443).
"""
import base64, datetime, hashlib, http.server, json, os, shutil, ssl, subprocess, sys

HERE = os.path.dirname(os.path.abspath(__file__))
SITE = os.path.join(HERE, 'site')
KEY = os.path.join(HERE, 'signing-key.pem')
PORT = int(os.environ.get('UPDATE_SITE_PORT', '8443'))


def publish(package, version, notes=''):
    os.makedirs(SITE, exist_ok=True)
    name = 'WelsaVio-Splitter-%s.exe' % version
    shutil.copyfile(package, os.path.join(SITE, name))
    data = open(package, 'rb').read()
    release = {
        'appId': 'welsavio-splitter',
        'version': version,
        'url': 'https://localhost:%d/%s' % (PORT, name),
        'sha256': hashlib.sha256(data).hexdigest(),
        'size': len(data),
        'notes': notes,
        'publishedUtc': datetime.datetime.now(datetime.timezone.utc).strftime('%Y-%m-%dT%H:%M:%SZ'),
    }
    payload = json.dumps(release).encode('utf-8')
    # openssl's default signature with an RSA key is PKCS#1 v1.5, which RSACryptoServiceProvider verifies.
    signature = subprocess.run(['openssl', 'dgst', '-sha256', '-sign', KEY], input=payload, capture_output=True, check=True).stdout
    feed = {'payload': base64.b64encode(payload).decode(), 'signature': base64.b64encode(signature).decode()}
    with open(os.path.join(SITE, 'latest.json'), 'w') as out:
        json.dump(feed, out)
    print('Published %s as %s; feed: https://localhost:%d/latest.json' % (package, version, PORT))


def serve(port):
    cert, key = os.path.join(HERE, 'localhost-cert.pem'), os.path.join(HERE, 'localhost-key.pem')
    if not os.path.exists(cert):
        subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '365', '-subj', '/CN=localhost',
                        '-addext', 'subjectAltName=DNS:localhost,IP:127.0.0.1', '-keyout', key, '-out', cert], check=True, capture_output=True)
    # Mono trusts only the certificates in its own store, so the self-signed one is added there.
    subprocess.run(['cert-sync', '--user', cert], check=True, capture_output=True)
    os.makedirs(SITE, exist_ok=True)
    handler = lambda *args: http.server.SimpleHTTPRequestHandler(*args, directory=SITE)
    server = http.server.ThreadingHTTPServer(('127.0.0.1', port), handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print('Serving %s on https://localhost:%d/' % (SITE, port), flush=True)
    server.serve_forever()


if __name__ == '__main__':
    if len(sys.argv) in (4, 5) and sys.argv[1] == 'publish':
        publish(*sys.argv[2:])
    elif len(sys.argv) in (2, 3) and sys.argv[1] == 'serve':
        serve(int(sys.argv[2]) if len(sys.argv) == 3 else PORT)
    else:
        sys.exit(__doc__)
