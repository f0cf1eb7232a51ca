// A scriptable SyroTro server side for SyroTroSignalingClient's tests.
// Usage: node server.js <port> <certdir>; prints "ready" once it listens on 127.0.0.1.
// Clients are told apart by their handshake's clientToken; the test drives it on the same port:
//   POST /emit  {to, event, args}  emits event with args to that client's sockets
//   POST /reply {to, event, args}  the acknowledgement args that client's event gets from now on
//   POST /drop  {to}               disconnects that client from the server's side
//   GET  /log?to=token             what the client did: connect (with auth), events, disconnect
// A handshake whose clientToken is "refused" is rejected with an error the client should show.
const fs = require('fs');
const https = require('https');
const path = require('path');
const { Server } = require('socket.io');

const [port, certDir] = process.argv.slice(2);
const logs = new Map();
const replies = new Map();
const logOf = to => logs.get(to) ?? logs.set(to, []).get(to);
const tokenOf = socket => socket.handshake.auth?.clientToken ?? '';

function readBody(request) {
  return new Promise(resolve => {
    let body = '';
    request.on('data', chunk => body += chunk);
    request.on('end', () => resolve(body ? JSON.parse(body) : {}));
  });
}

const server = https.createServer({
  key: fs.readFileSync(path.join(certDir, 'localhost.key')),
  cert: fs.readFileSync(path.join(certDir, 'localhost.crt')),
}, async (request, response) => {
  // Socket.IO answers its own path; everything else here is the test's control surface.
  if (request.url.startsWith('/socket.io/')) return;
  const url = new URL(request.url, 'https://localhost');
  const body = request.method === 'POST' ? await readBody(request) : {};
  const sockets = [...io.sockets.sockets.values()].filter(socket => tokenOf(socket) === body.to);
  let result = null;
  if (url.pathname === '/emit') sockets.forEach(socket => socket.emit(body.event, ...body.args));
  else if (url.pathname === '/reply') replies.set(body.to + '\n' + body.event, body.args);
  else if (url.pathname === '/drop') sockets.forEach(socket => socket.disconnect(true));
  else if (url.pathname === '/log') result = logs.get(url.searchParams.get('to')) ?? [];
  else { response.writeHead(404).end(); return; }
  response.writeHead(200, { 'Content-Type': 'application/json' });
  response.end(JSON.stringify(result ?? { sockets: sockets.length }));
});

const io = new Server(server);
io.use((socket, next) => tokenOf(socket) === 'refused'
  ? next(new Error('Клиент отклонён сервером.'))
  : next());
io.on('connection', socket => {
  const log = logOf(tokenOf(socket));
  log.push({ event: 'connect', args: [socket.handshake.auth] });
  socket.onAny((event, ...args) => {
    // An acknowledgement callback is the last argument when the client asked for one.
    const ack = typeof args.at(-1) === 'function' ? args.pop() : null;
    log.push({ event, args });
    const reply = replies.get(tokenOf(socket) + '\n' + event);
    if (ack && reply) ack(...reply);
  });
  socket.on('disconnect', reason => log.push({ event: 'disconnect', args: [reason] }));
});

server.listen(Number(port), '127.0.0.1', () => console.log('ready'));
