// Stand-in for the engine (privavia-engine.cjs), which can't be had here. It does only what the
// launcher relies on: it listens on 127.0.0.1 at the port in PORT, answers GET /api/health with
// the health JSON the launcher checks, and serves ui/index.html beside it for any other path.
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');

const port = Number(process.env.PORT) || 4782;
const page = path.join(__dirname, 'ui', 'index.html');

http.createServer((req, res) => {
  if (req.url.split('?')[0] === '/api/health') {
    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify({ ok: true, service: 'privavia-local-agent', version: '1.0.0' }));
    return;
  }
  fs.readFile(page, (err, html) => {
    res.writeHead(err ? 500 : 200, { 'Content-Type': 'text/html; charset=utf-8' });
    res.end(err ? 'ui/index.html could not be read' : html);
  });
}).listen(port, '127.0.0.1');
