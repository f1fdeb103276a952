// Stand-in for the WhatsApp service (the real one links a phone through Baileys): answers the
// centre's status probe on 127.0.0.1:RENRIVIA_BOT_PORT for the holder of RENRIVIA_LOCAL_TOKEN.
const http = require('http');
const fs = require('fs');
const path = require('path');

http.createServer((peticion, respuesta) => {
  if (peticion.headers['x-renrivia-token'] !== process.env.RENRIVIA_LOCAL_TOKEN) {
    respuesta.writeHead(403).end();
  } else if (peticion.method === 'GET' && peticion.url === '/api/whatsapp/status') {
    const conectado = fs.existsSync(path.join(process.env.RENRIVIA_BOT_DATA, 'auth', 'creds.json'));
    respuesta.writeHead(200, { 'Content-Type': 'application/json' }).end(JSON.stringify({ connected: conectado }));
  } else {
    respuesta.writeHead(404).end();
  }
}).listen(Number(process.env.RENRIVIA_BOT_PORT), '127.0.0.1');
