// Stand-in for the mail server behind ObdeLor's e-mail output: SMTP on a loopback port with
// STARTTLS (certs/server.crt and server.key, made by setup-ca.sh) and AUTH that accepts any
// user and password, served by the npm package smtp-server. Each message is written as
// received (raw, with its attachments) to <folder>/<n>.eml.
// Usage: node mailserver.js <port> <folder>
'use strict';
const fs = require('fs');
const path = require('path');
const { SMTPServer } = require('smtp-server');

const [port, folder] = process.argv.slice(2);
if (!port || !folder) { console.error('usage: node mailserver.js <port> <folder>'); process.exit(2); }
fs.mkdirSync(folder, { recursive: true });
let count = fs.readdirSync(folder).length;

const server = new SMTPServer({
  key: fs.readFileSync(path.join(__dirname, 'certs', 'server.key')),
  cert: fs.readFileSync(path.join(__dirname, 'certs', 'server.crt')),
  // Mono's SmtpClient (EnableSsl) negotiates TLS 1.0, whose handshake signatures OpenSSL 3
  // refuses above security level 0.
  ciphers: 'DEFAULT@SECLEVEL=0',
  authMethods: ['PLAIN', 'LOGIN'],
  onAuth(auth, session, callback) { callback(null, { user: auth.username }); },
  onData(stream, session, callback) {
    const out = fs.createWriteStream(path.join(folder, ++count + '.eml'));
    stream.pipe(out);
    out.on('finish', () => callback());
  },
});
server.on('error', err => console.error(err.message));
server.listen(Number(port), '127.0.0.1', () => console.log('SMTP server on 127.0.0.1:' + port));
