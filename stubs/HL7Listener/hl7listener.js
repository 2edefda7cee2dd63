// Stand-in for the HIS on the far side of ObdeLor's HL7 output: an MLLP listener on a loopback
// port. Each message (0x0B ... 0x1C 0x0D) is written to <folder>/<n>.hl7 as received and answered
// with an HL7 ACK (MSA|AA|<control id>) framed the same way.
// Usage: node hl7listener.js <port> <folder>
'use strict';
const net = require('net');
const fs = require('fs');
const path = require('path');

const [port, folder] = process.argv.slice(2);
if (!port || !folder) { console.error('usage: node hl7listener.js <port> <folder>'); process.exit(2); }
fs.mkdirSync(folder, { recursive: true });
let count = fs.readdirSync(folder).length;

net.createServer(socket => {
  let buf = Buffer.alloc(0);
  socket.on('data', data => {
    buf = Buffer.concat([buf, data]);
    let end;
    while ((end = buf.indexOf('\x1c\r', 0, 'latin1')) !== -1) {
      const start = buf.indexOf(0x0b);
      const message = buf.subarray(start + 1, end).toString('latin1');
      buf = buf.subarray(end + 2);
      fs.writeFileSync(path.join(folder, ++count + '.hl7'), message, 'latin1');
      const msh = message.split('\r')[0];
      const f = msh.split(msh[3]);
      const now = new Date().toISOString().replace(/\D/g, '').slice(0, 14);
      const ack = ['MSH', f[1], f[4], f[5], f[2], f[3], now, '', 'ACK', 'ACK' + f[9], 'P', f[11]].join(msh[3]) +
        '\rMSA' + msh[3] + 'AA' + msh[3] + f[9] + '\r';
      socket.write(Buffer.from('\x0b' + ack + '\x1c\r', 'latin1'));
    }
  });
  socket.on('error', () => {});
}).listen(Number(port), '127.0.0.1', () => console.log('HL7 listener on 127.0.0.1:' + port));
