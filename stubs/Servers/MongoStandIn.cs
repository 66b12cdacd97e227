// Stand-in for a MongoDB server: the wire protocol MongoDB.Driver sends, with data kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace ValteVik.Stubs.Servers
{
    public sealed class MongoStandIn : IDisposable
    {
        private sealed class Coll
        {
            public List<BsonDocument> Docs = new List<BsonDocument>();
            public List<BsonDocument> Indexes = new List<BsonDocument> { new BsonDocument { { "v", 2 }, { "key", new BsonDocument("_id", 1) }, { "name", "_id_" } } };
        }

        private sealed class Cursor
        {
            public string Ns;
            public Queue<BsonDocument> Rest;
        }

        private readonly TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private readonly object _lock = new object();
        private readonly SortedDictionary<string, SortedDictionary<string, Coll>> _dbs = new SortedDictionary<string, SortedDictionary<string, Coll>>(StringComparer.Ordinal);
        private readonly Dictionary<long, Cursor> _cursors = new Dictionary<long, Cursor>();
        private long _nextCursor, _nextConnection;
        private int _nextRequest;
        private volatile bool _stopped;

        public int Port { get; }
        public string ConnectionString => "mongodb://127.0.0.1:" + Port;

        private MongoStandIn(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public static MongoStandIn Start(int port = 0) => new MongoStandIn(port);

        public void Dispose()
        {
            _stopped = true;
            _listener.Stop();
            lock (_clients)
            {
                foreach (var c in _clients) c.Close();
                _clients.Clear();
            }
        }

        private void Accept()
        {
            while (!_stopped)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                lock (_clients) _clients.Add(client);
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            long connection = Interlocked.Increment(ref _nextConnection);
            try
            {
                client.NoDelay = true;
                var stream = client.GetStream();
                while (true)
                {
                    var header = ReadExact(stream, 16);
                    if (header == null) break;
                    var body = ReadExact(stream, BitConverter.ToInt32(header, 0) - 16);
                    if (body == null) break;
                    int requestId = BitConverter.ToInt32(header, 4), opCode = BitConverter.ToInt32(header, 12);
                    byte[] reply;
                    // Only OP_MSG and the legacy OP_QUERY are answered, and any other opcode
                    // throws and closes the connection, whereas a MongoDB server also accepts
                    // OP_COMPRESSED once compression has been negotiated.
                    if (opCode == 2013) reply = OnMsg(body, requestId, connection);
                    else if (opCode == 2004) reply = OnQuery(body, requestId, connection);
                    else throw new IOException("unsupported opCode " + opCode);
                    if (reply != null) stream.Write(reply, 0, reply.Length);
                }
            }
            catch (Exception) { }
            finally
            {
                lock (_clients) _clients.Remove(client);
                client.Close();
            }
        }

        private static byte[] ReadExact(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) == 0) return null;
            return buffer;
        }

        private static BsonDocument ReadDoc(byte[] data, int pos)
        {
            using (var ms = new MemoryStream(data, pos, BitConverter.ToInt32(data, pos)))
                return BsonSerializer.Deserialize<BsonDocument>(ms);
        }

        private static string ReadCString(byte[] data, ref int pos)
        {
            int end = Array.IndexOf(data, (byte)0, pos);
            var s = Encoding.UTF8.GetString(data, pos, end - pos);
            pos = end + 1;
            return s;
        }

        private byte[] OnMsg(byte[] body, int requestId, long connection)
        {
            // The checksum flag only trims the trailing four bytes, and the CRC-32C is not
            // verified here, whereas a MongoDB server rejects a message whose checksum does not
            // match.
            int flags = BitConverter.ToInt32(body, 0), pos = 4, end = body.Length - ((flags & 1) != 0 ? 4 : 0);
            BsonDocument command = null;
            var sequences = new List<BsonElement>();
            while (pos < end)
            {
                byte kind = body[pos++];
                int size = BitConverter.ToInt32(body, pos);
                if (kind == 0)
                {
                    command = ReadDoc(body, pos);
                    pos += size;
                    continue;
                }
                int stop = pos + size;
                pos += 4;
                var name = ReadCString(body, ref pos);
                var docs = new BsonArray();
                for (; pos < stop; pos += BitConverter.ToInt32(body, pos)) docs.Add(ReadDoc(body, pos));
                sequences.Add(new BsonElement(name, docs));
            }
            foreach (var s in sequences) command[s.Name] = s.Value;
            var result = Execute(command, connection).ToBson();
            if ((flags & 2) != 0) return null;
            var reply = new MemoryStream();
            WriteHeader(reply, 16 + 5 + result.Length, requestId, 2013);
            reply.Write(BitConverter.GetBytes(0));
            reply.WriteByte(0);
            reply.Write(result);
            return reply.ToArray();
        }

        private byte[] OnQuery(byte[] body, int requestId, long connection)
        {
            int pos = 4;
            var ns = ReadCString(body, ref pos);
            var query = ReadDoc(body, pos + 8);
            if (query.Contains("$query")) query = query["$query"].AsBsonDocument;
            if (!query.Contains("$db")) query["$db"] = ns.Substring(0, ns.IndexOf('.'));
            var result = Execute(query, connection).ToBson();
            var reply = new MemoryStream();
            WriteHeader(reply, 16 + 20 + result.Length, requestId, 1);
            reply.Write(BitConverter.GetBytes(0));
            reply.Write(BitConverter.GetBytes(0L));
            reply.Write(BitConverter.GetBytes(0));
            reply.Write(BitConverter.GetBytes(1));
            reply.Write(result);
            return reply.ToArray();
        }

        private void WriteHeader(Stream s, int length, int responseTo, int opCode)
        {
            s.Write(BitConverter.GetBytes(length));
            s.Write(BitConverter.GetBytes(Interlocked.Increment(ref _nextRequest)));
            s.Write(BitConverter.GetBytes(responseTo));
            s.Write(BitConverter.GetBytes(opCode));
        }

        private BsonDocument Execute(BsonDocument command, long connection)
        {
            try
            {
                BsonDocument reply;
                lock (_lock) reply = Run(command.GetElement(0).Name, command.GetValue("$db", "admin").AsString, command, connection);
                reply["ok"] = 1.0;
                return reply;
            }
            catch (Exception e)
            {
                return new BsonDocument { { "ok", 0.0 }, { "errmsg", e.Message }, { "code", e is MongoError me ? me.Code : 2 } };
            }
        }

        private BsonDocument Run(string name, string db, BsonDocument cmd, long connection)
        {
            switch (name)
            {
                case "hello":
                case "isMaster":
                case "ismaster":
                    return new BsonDocument
                    {
                        { name == "hello" ? "isWritablePrimary" : "ismaster", true }, { "helloOk", true },
                        { "maxBsonObjectSize", 16777216 }, { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 },
                        { "localTime", DateTime.UtcNow }, { "logicalSessionTimeoutMinutes", 30 }, { "connectionId", connection },
                        { "minWireVersion", 0 }, { "maxWireVersion", 21 }, { "readOnly", false }
                    };
                case "find": return Find(db, cmd);
                case "getMore": return GetMore(cmd);
                case "killCursors": return KillCursors(cmd);
                case "insert": return Insert(db, cmd);
                case "update": return Update(db, cmd);
                case "aggregate": return Aggregate(db, cmd);
                case "createIndexes": return CreateIndexes(db, cmd);
                case "listCollections": return ListCollections(db, cmd);
                case "create":
                    if (Get(db, cmd["create"].AsString) != null) throw new MongoError(48, $"Collection {db}.{cmd["create"]} already exists.");
                    GetOrCreate(db, cmd["create"].AsString, out _);
                    return new BsonDocument();
                default:
                    throw new MongoError(59, $"no such command: '{name}'");
            }
        }

        private Coll Get(string db, string name) => _dbs.TryGetValue(db, out var colls) && colls.TryGetValue(name, out var c) ? c : null;

        private Coll GetOrCreate(string db, string name, out bool created)
        {
            created = false;
            if (!_dbs.TryGetValue(db, out var colls)) _dbs[db] = colls = new SortedDictionary<string, Coll>(StringComparer.Ordinal);
            if (colls.TryGetValue(name, out var c)) return c;
            created = true;
            return colls[name] = new Coll();
        }

        private List<BsonDocument> Matching(string db, string name, BsonDocument filter)
        {
            var coll = Get(db, name);
            if (coll == null) return new List<BsonDocument>();
            return coll.Docs.Where(d => filter == null || MongoMatcher.Match(d, filter)).ToList();
        }

        private static int BatchSize(BsonDocument cmd) =>
            cmd.GetValue("cursor", new BsonDocument()).AsBsonDocument.GetValue("batchSize", 101).ToInt32();

        private BsonDocument CursorReply(string ns, List<BsonDocument> docs, int first, bool single)
        {
            long id = 0;
            if (!single && docs.Count > first)
            {
                // The cursor stays in the table until getMore drains it or killCursors removes it,
                // whereas a MongoDB server also discards cursors left idle, after ten minutes by
                // default.
                id = ++_nextCursor;
                _cursors[id] = new Cursor { Ns = ns, Rest = new Queue<BsonDocument>(docs.Skip(first)) };
            }
            return new BsonDocument("cursor", new BsonDocument { { "firstBatch", new BsonArray(docs.Take(first)) }, { "id", id }, { "ns", ns } });
        }

        private BsonDocument Find(string db, BsonDocument cmd)
        {
            var name = cmd["find"].AsString;
            // Only filter, limit, batchSize and singleBatch are read from the command, and sort,
            // projection and skip are ignored in this stub, unlike a MongoDB server, which applies
            // them before batching.
            IEnumerable<BsonDocument> docs = Matching(db, name, cmd.GetValue("filter", null) as BsonDocument);
            int limit = cmd.GetValue("limit", 0).ToInt32();
            bool single = cmd.GetValue("singleBatch", false).ToBoolean() || limit < 0;
            if (limit != 0) docs = docs.Take(Math.Abs(limit));
            return CursorReply($"{db}.{name}", docs.ToList(), cmd.GetValue("batchSize", 101).ToInt32(), single);
        }

        private BsonDocument GetMore(BsonDocument cmd)
        {
            long id = cmd["getMore"].ToInt64();
            if (!_cursors.TryGetValue(id, out var cursor)) throw new MongoError(43, $"cursor id {id} not found");
            // With no batchSize, getMore here returns every remaining document at once, whereas a
            // MongoDB server caps such a batch at about 16 MiB.
            int size = cmd.GetValue("batchSize", 0).ToInt32();
            var batch = new BsonArray();
            while (cursor.Rest.Count > 0 && (size <= 0 || batch.Count < size)) batch.Add(cursor.Rest.Dequeue());
            if (cursor.Rest.Count == 0)
            {
                _cursors.Remove(id);
                id = 0;
            }
            return new BsonDocument("cursor", new BsonDocument { { "nextBatch", batch }, { "id", id }, { "ns", cursor.Ns } });
        }

        private BsonDocument KillCursors(BsonDocument cmd)
        {
            var killed = new BsonArray();
            var notFound = new BsonArray();
            foreach (var id in cmd["cursors"].AsBsonArray) (_cursors.Remove(id.ToInt64()) ? killed : notFound).Add(id);
            return new BsonDocument { { "cursorsKilled", killed }, { "cursorsNotFound", notFound }, { "cursorsAlive", new BsonArray() }, { "cursorsUnknown", new BsonArray() } };
        }

        private static BsonDocument WriteError(int index, MongoError e) =>
            new BsonDocument { { "index", index }, { "code", e.Code }, { "errmsg", e.Message } };

        private static BsonDocument WriteReply(int n, BsonArray errors)
        {
            var reply = new BsonDocument("n", n);
            if (errors.Count > 0) reply["writeErrors"] = errors;
            return reply;
        }

        private static void CheckDuplicateId(string ns, Coll coll, BsonDocument doc, BsonDocument except = null)
        {
            var id = doc["_id"];
            if (coll.Docs.Any(d => d != except && MongoMatcher.Compare(d["_id"], id) == 0))
                throw new MongoError(11000, $"E11000 duplicate key error collection: {ns} index: _id_ dup key: {{ _id: {id} }}");
        }

        private BsonDocument Insert(string db, BsonDocument cmd)
        {
            var name = cmd["insert"].AsString;
            var coll = GetOrCreate(db, name, out _);
            bool ordered = cmd.GetValue("ordered", true).ToBoolean();
            var errors = new BsonArray();
            int n = 0;
            var docs = cmd["documents"].AsBsonArray;
            for (int i = 0; i < docs.Count; i++)
            {
                var doc = docs[i].AsBsonDocument;
                MongoMatcher.IdFirst(doc);
                try { CheckDuplicateId($"{db}.{name}", coll, doc); }
                catch (MongoError e)
                {
                    errors.Add(WriteError(i, e));
                    if (ordered) break;
                    continue;
                }
                coll.Docs.Add(doc);
                n++;
            }
            return WriteReply(n, errors);
        }

        private BsonDocument Update(string db, BsonDocument cmd)
        {
            var name = cmd["update"].AsString;
            var ns = $"{db}.{name}";
            var coll = Get(db, name);
            bool ordered = cmd.GetValue("ordered", true).ToBoolean();
            var errors = new BsonArray();
            var upserted = new BsonArray();
            int n = 0, modified = 0;
            var updates = cmd["updates"].AsBsonArray;
            for (int i = 0; i < updates.Count; i++)
            {
                var u = updates[i].AsBsonDocument;
                var filter = u["q"].AsBsonDocument;
                // A pipeline-style update fails the whole command here instead of becoming a write
                // error, whereas a MongoDB server accepts update pipelines.
                if (!(u["u"] is BsonDocument update)) throw new MongoError(2, "pipeline updates are not supported");
                bool replacement = update.ElementCount == 0 || !update.GetElement(0).Name.StartsWith("$");
                bool multi = u.GetValue("multi", false).ToBoolean();
                try
                {
                    if (replacement && multi) throw new MongoError(9, "multi update is not supported for replacement-style update");
                    var matched = (coll?.Docs ?? new List<BsonDocument>()).Where(d => MongoMatcher.Match(d, filter)).Take(multi ? int.MaxValue : 1).ToList();
                    if (matched.Count == 0 && u.GetValue("upsert", false).ToBoolean())
                    {
                        var seed = MongoMatcher.Seed(filter);
                        var doc = replacement ? MongoMatcher.Replace(seed.Contains("_id") ? new BsonDocument("_id", seed["_id"]) : new BsonDocument(), update)
                            : MongoMatcher.ApplyUpdate(seed, update);
                        MongoMatcher.IdFirst(doc);
                        coll = coll ?? GetOrCreate(db, name, out _);
                        CheckDuplicateId(ns, coll, doc);
                        coll.Docs.Add(doc);
                        upserted.Add(new BsonDocument { { "index", i }, { "_id", doc["_id"] } });
                        n++;
                        continue;
                    }
                    foreach (var old in matched)
                    {
                        var doc = replacement ? MongoMatcher.Replace(old, update) : MongoMatcher.ApplyUpdate(old.DeepClone().AsBsonDocument, update);
                        if (!doc.Contains("_id") || MongoMatcher.Compare(doc["_id"], old["_id"]) != 0)
                            throw new MongoError(66, "After applying the update, the (immutable) field '_id' was found to have been altered to _id: " + doc.GetValue("_id", BsonNull.Value));
                        n++;
                        if (doc.Equals(old)) continue;
                        coll.Docs[coll.Docs.IndexOf(old)] = doc;
                        modified++;
                    }
                }
                catch (MongoError e)
                {
                    errors.Add(WriteError(i, e));
                    if (ordered) break;
                }
            }
            var reply = WriteReply(n, errors);
            reply["nModified"] = modified;
            if (upserted.Count > 0) reply["upserted"] = upserted;
            return reply;
        }

        private BsonDocument Aggregate(string db, BsonDocument cmd)
        {
            if (!cmd["aggregate"].IsString) throw new MongoError(2, "only collection aggregates are supported");
            var name = cmd["aggregate"].AsString;
            IEnumerable<BsonDocument> docs = Matching(db, name, null);
            foreach (BsonDocument stage in cmd["pipeline"].AsBsonArray)
            {
                var arg = stage.GetElement(0).Value;
                // Only $match and $group stages are run, and every other stage throws the
                // unrecognized-stage error, which a MongoDB server gives only for stage names it
                // does not know.
                switch (stage.GetElement(0).Name)
                {
                    case "$match": docs = docs.Where(d => MongoMatcher.Match(d, arg.AsBsonDocument)).ToList(); break;
                    case "$group": docs = MongoMatcher.Group(docs, arg.AsBsonDocument); break;
                    default: throw new MongoError(40324, $"Unrecognized pipeline stage name: '{stage.GetElement(0).Name}'");
                }
            }
            return CursorReply($"{db}.{name}", docs.ToList(), BatchSize(cmd), false);
        }

        private BsonDocument CreateIndexes(string db, BsonDocument cmd)
        {
            var coll = GetOrCreate(db, cmd["createIndexes"].AsString, out bool created);
            int before = coll.Indexes.Count;
            var all = coll.Indexes.ToList();
            foreach (BsonDocument spec in cmd["indexes"].AsBsonArray)
            {
                var same = all.FirstOrDefault(x => x["name"] == spec["name"]);
                if (same != null && !same["key"].Equals(spec["key"]))
                    throw new MongoError(86, $"An existing index has the same name as the requested index. Requested index: {spec}, existing index: {same}");
                var text = all.FirstOrDefault(x => x["key"].AsBsonDocument.Values.Contains("text"));
                if (same == null && text != null && spec["key"].AsBsonDocument.Values.Contains("text"))
                    throw new MongoError(85, $"An equivalent index already exists with a different name and options. Requested index: {spec}, existing index: {text}");
                if (same != null) continue;
                var index = new BsonDocument("v", 2);
                index.AddRange(spec.Where(e => e.Name != "v"));
                all.Add(index);
            }
            // Index specs are only recorded for createIndexes and listCollections and none of
            // their options is enforced, so a unique index other than _id does not reject
            // duplicates as a MongoDB server would.
            coll.Indexes = all;
            return new BsonDocument { { "createdCollectionAutomatically", created }, { "numIndexesBefore", before }, { "numIndexesAfter", all.Count } };
        }

        private BsonDocument ListCollections(string db, BsonDocument cmd)
        {
            var filter = cmd.GetValue("filter", null) as BsonDocument;
            bool nameOnly = cmd.GetValue("nameOnly", false).ToBoolean();
            var list = new List<BsonDocument>();
            if (_dbs.TryGetValue(db, out var colls))
                foreach (var name in colls.Keys)
                {
                    var info = nameOnly ? new BsonDocument { { "name", name }, { "type", "collection" } }
                        : new BsonDocument
                        {
                            { "name", name }, { "type", "collection" }, { "options", new BsonDocument() },
                            { "info", new BsonDocument("readOnly", false) }, { "idIndex", colls[name].Indexes[0] }
                        };
                    if (filter == null || MongoMatcher.Match(info, filter)) list.Add(info);
                }
            return CursorReply($"{db}.$cmd.listCollections", list, BatchSize(cmd), false);
        }
    }

    internal sealed class MongoError : Exception
    {
        public int Code { get; }

        public MongoError(int code, string message) : base(message) => Code = code;
    }
}
