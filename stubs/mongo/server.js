// A stand-in MongoDB server for Setu's tests; it is not MongoDB. It speaks the wire protocol
// (OP_MSG, and OP_QUERY/OP_REPLY for the driver's first handshake) on a loopback port and keeps
// documents in memory, per database and collection, until it ends. The npm package bson reads and
// writes the wire format; mingo does the query, projection, sort, update and aggregation work.
// It answers only the commands the server's MongoDB code sends: hello/isMaster, ping,
// listDatabases, listCollections, count, find, getMore, aggregate, distinct, insert, update,
// delete, endSessions and killCursors. No users, no indexes, no transactions.
//
//   cd stubs/mongo && npm ci && node server.js 27017
'use strict';
const net = require('net');
const { BSON, Long, ObjectId } = require('bson');
const mingo = require('mingo');

const OP_REPLY = 1, OP_QUERY = 2004, OP_MSG = 2013;
const databases = new Map([['admin', new Map()], ['config', new Map()], ['local', new Map()]]);
const cursors = new Map();
let nextCursor = 1, nextConnection = 1, nextRequest = 1;

function collection(db, name, create) {
  if (!databases.has(db)) { if (!create) return []; databases.set(db, new Map()); }
  const colls = databases.get(db);
  if (!colls.has(name)) { if (!create) return []; colls.set(name, []); }
  return colls.get(name);
}

// A batch of results as the server returns it: the rest waits under a cursor id for getMore.
function cursor(ns, docs, batchSize, singleBatch) {
  const size = batchSize > 0 ? batchSize : docs.length;
  const first = docs.slice(0, size), rest = docs.slice(size);
  let id = 0;
  if (rest.length > 0 && !singleBatch) { id = nextCursor++; cursors.set(id, { ns, docs: rest }); }
  return { cursor: { id: Long.fromNumber(id), ns, firstBatch: first } };
}

function valueAt(doc, path) {
  return path.split('.').reduce((v, key) => (v == null ? undefined : v[key]), doc);
}

function hello() {
  return {
    helloOk: true, ismaster: true, isWritablePrimary: true, maxBsonObjectSize: 16777216,
    maxMessageSizeBytes: 48000000, maxWriteBatchSize: 100000, localTime: new Date(),
    logicalSessionTimeoutMinutes: 30, connectionId: nextConnection++, minWireVersion: 0,
    maxWireVersion: 21, readOnly: false,
  };
}

const commands = {
  hello, isMaster: hello, ismaster: hello,
  ping: () => ({}),
  endSessions: () => ({}),
  listDatabases: () => ({
    databases: [...databases.keys()].map(name => ({ name, sizeOnDisk: 0, empty: databases.get(name).size === 0 })),
    totalSize: 0,
  }),
  listCollections: (cmd, db) => cursor(db + '.$cmd.listCollections',
    [...(databases.get(db)?.keys() ?? [])].map(name => ({ name, type: 'collection', options: {}, info: { readOnly: false } })),
    cmd.cursor?.batchSize),
  count: (cmd, db) => ({ n: mingo.find(collection(db, cmd.count), cmd.query || {}).all().length }),
  find: (cmd, db) => {
    let found = mingo.find(collection(db, cmd.find), cmd.filter || {}, cmd.projection);
    if (cmd.sort) found = found.sort(cmd.sort);
    if (cmd.skip) found = found.skip(cmd.skip);
    if (cmd.limit) found = found.limit(Math.abs(cmd.limit));
    return cursor(db + '.' + cmd.find, found.all(), cmd.batchSize, cmd.singleBatch || cmd.limit < 0);
  },
  getMore: (cmd) => {
    const id = Number(cmd.getMore), open = cursors.get(id);
    if (!open) throw Object.assign(new Error('cursor id ' + id + ' not found'), { code: 43 });
    const size = cmd.batchSize > 0 ? cmd.batchSize : open.docs.length;
    const batch = open.docs.splice(0, size);
    if (open.docs.length === 0) cursors.delete(id);
    return { cursor: { id: Long.fromNumber(cursors.has(id) ? id : 0), ns: open.ns, nextBatch: batch } };
  },
  killCursors: (cmd) => {
    const ids = (cmd.cursors || []).map(Number);
    ids.forEach(id => cursors.delete(id));
    return { cursorsKilled: ids.map(id => Long.fromNumber(id)), cursorsNotFound: [], cursorsAlive: [], cursorsUnknown: [] };
  },
  aggregate: (cmd, db) => cursor(db + '.' + cmd.aggregate, mingo.aggregate(collection(db, cmd.aggregate), cmd.pipeline || []), cmd.cursor?.batchSize),
  distinct: (cmd, db) => {
    const values = [], seen = new Set();
    for (const doc of mingo.find(collection(db, cmd.distinct), cmd.query || {}).all()) {
      const v = valueAt(doc, cmd.key);
      for (const one of Array.isArray(v) ? v : v === undefined ? [] : [v]) {
        const key = Buffer.from(BSON.serialize({ one })).toString('base64');
        if (!seen.has(key)) { seen.add(key); values.push(one); }
      }
    }
    return { values };
  },
  insert: (cmd, db) => {
    const docs = collection(db, cmd.insert, true);
    for (const d of cmd.documents || []) { if (d._id === undefined) d._id = new ObjectId(); docs.push(d); }
    return { n: (cmd.documents || []).length };
  },
  update: (cmd, db) => {
    const docs = collection(db, cmd.update, true);
    let n = 0, nModified = 0;
    for (const u of cmd.updates || []) {
      const r = (u.multi ? mingo.updateMany : mingo.updateOne)(docs, u.q || {}, u.u);
      n += r.matchedCount; nModified += r.modifiedCount;
    }
    return { n, nModified };
  },
  delete: (cmd, db) => {
    const docs = collection(db, cmd.delete);
    let n = 0;
    for (const d of cmd.deletes || []) {
      const gone = new Set(mingo.find(docs, d.q || {}).all().slice(0, d.limit === 1 ? 1 : undefined));
      for (let i = docs.length - 1; i >= 0; i--) if (gone.has(docs[i])) { docs.splice(i, 1); n++; }
    }
    return { n };
  },
};

function run(body, db) {
  const name = Object.keys(body)[0];
  const handler = Object.hasOwn(commands, name) ? commands[name] : null;
  if (!handler) return { ok: 0, errmsg: "no such command: '" + name + "'", code: 59, codeName: 'CommandNotFound' };
  try { return { ...handler(body, db), ok: 1 }; }
  catch (e) { return { ok: 0, errmsg: e.message, code: e.code || 2, codeName: e.code ? 'CursorNotFound' : 'BadValue' }; }
}

function frame(opCode, responseTo, parts) {
  const head = Buffer.alloc(16);
  const body = Buffer.concat(parts);
  head.writeInt32LE(16 + body.length, 0); head.writeInt32LE(nextRequest++, 4);
  head.writeInt32LE(responseTo, 8); head.writeInt32LE(opCode, 12);
  return Buffer.concat([head, body]);
}

function int32(n) { const b = Buffer.alloc(4); b.writeInt32LE(n); return b; }

// One whole message in, its reply out (null when the client asked for none).
function answer(msg) {
  const requestId = msg.readInt32LE(4), opCode = msg.readInt32LE(12);
  if (opCode === OP_QUERY) {
    let p = 20;
    const end = msg.indexOf(0, p), ns = msg.toString('utf8', p, end);
    p = end + 9;
    let body = BSON.deserialize(msg.subarray(p, p + msg.readInt32LE(p)));
    if (body.$query) body = body.$query;
    const reply = BSON.serialize(run(body, ns.split('.')[0]));
    const flags = int32(0), cursorId = Buffer.alloc(8);
    return frame(OP_REPLY, requestId, [flags, cursorId, int32(0), int32(1), reply]);
  }
  if (opCode !== OP_MSG) return null;
  const flags = msg.readUInt32LE(16);
  const stop = msg.length - (flags & 1 ? 4 : 0);
  let p = 20, body = {};
  const sequences = {};
  while (p < stop) {
    const kind = msg[p++], size = msg.readInt32LE(p);
    if (kind === 0) body = BSON.deserialize(msg.subarray(p, p + size));
    else {
      let q = msg.indexOf(0, p + 4);
      const id = msg.toString('utf8', p + 4, q++);
      sequences[id] = [];
      while (q < p + size) { const len = msg.readInt32LE(q); sequences[id].push(BSON.deserialize(msg.subarray(q, q + len))); q += len; }
    }
    p += size;
  }
  Object.assign(body, sequences);
  const reply = run(body, body.$db || 'test');
  if (flags & 2) return null;
  return frame(OP_MSG, requestId, [int32(0), Buffer.from([0]), BSON.serialize(reply)]);
}

const server = net.createServer(socket => {
  let pending = Buffer.alloc(0);
  socket.on('data', chunk => {
    pending = Buffer.concat([pending, chunk]);
    while (pending.length >= 4 && pending.length >= pending.readInt32LE(0)) {
      const size = pending.readInt32LE(0);
      const out = answer(pending.subarray(0, size));
      pending = pending.subarray(size);
      if (out) socket.write(out);
    }
  });
  socket.on('error', () => {});
});
const port = Number(process.argv[2] || 27017);
server.listen(port, '127.0.0.1', () => console.log('mongo stand-in listening on 127.0.0.1:' + port));
