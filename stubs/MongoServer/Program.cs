// Stand-in for MongoDB for this project's services (GuestProfileService, PromptService).
// A small wire-protocol server (OP_QUERY handshake, OP_MSG commands) that keeps documents in memory
// per database and collection. It serves only what the services' MongoDB.Driver calls send:
// hello/isMaster, buildInfo, ping, find/getMore/killCursors, insert, update, delete and count,
// with the query and update operators those calls use. Usage: MongoServer [port] (default 27017).
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;

class MongoError : Exception
{
    public int Code;
    public MongoError(int code, string message) : base(message) { Code = code; }
}

class Cursor
{
    public string Ns;
    public List<BsonDocument> Docs;
    public int Pos;
}

static class Program
{
    const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;
    const int MaxBatchBytes = 16 * 1024 * 1024 - 16 * 1024;
    static readonly object Lock = new object();
    /// <summary>
    /// All collections and cursors live only in these dictionaries, so everything is gone when the
    /// process ends. There are no indexes, so _id is the only field kept unique, and createIndexes
    /// is not among the commands served.
    /// </summary>
    static readonly Dictionary<string, List<BsonDocument>> Collections = new Dictionary<string, List<BsonDocument>>();
    static readonly Dictionary<long, Cursor> Cursors = new Dictionary<long, Cursor>();
    static long nextCursorId = 1000;
    static int nextConnectionId, nextRequestId;

    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 27017;
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("MongoServer listening on 127.0.0.1:" + port);
        while (true)
        {
            var client = listener.AcceptTcpClient();
            int connectionId = Interlocked.Increment(ref nextConnectionId);
            new Thread(() => Serve(client, connectionId)) { IsBackground = true }.Start();
        }
    }

    // ---- wire protocol ----

    static void Serve(TcpClient client, int connectionId)
    {
        client.NoDelay = true;
        using (client)
        using (var stream = client.GetStream())
        {
            try
            {
                var header = new byte[16];
                while (ReadExactly(stream, header, 16))
                {
                    int length = BitConverter.ToInt32(header, 0), requestId = BitConverter.ToInt32(header, 4);
                    int opCode = BitConverter.ToInt32(header, 12);
                    var body = new byte[length - 16];
                    if (!ReadExactly(stream, body, body.Length)) return;
                    if (opCode == OpQuery)
                    {
                        // flags, "db.$cmd", skip, limit, command
                        int pos = 4, end = Array.IndexOf(body, (byte)0, pos);
                        string fullName = System.Text.Encoding.UTF8.GetString(body, pos, end - pos);
                        pos = end + 1 + 8;
                        var command = ReadDocument(body, ref pos);
                        if (command.Contains("$query")) command = command["$query"].AsBsonDocument;
                        // Over OP_QUERY only commands on a $cmd namespace are run. A query on a
                        // collection gets error 59, where a MongoDB server that takes OP_QUERY
                        // returns the documents.
                        var reply = fullName.EndsWith(".$cmd")
                            ? RunCommand(fullName.Substring(0, fullName.Length - 5), command, connectionId)
                            : Error(new MongoError(59, "legacy queries are not supported"));
                        var bytes = reply.ToBson();
                        var msg = new MemoryStream();
                        WriteHeader(msg, 16 + 20 + bytes.Length, requestId, OpReply);
                        msg.Write(BitConverter.GetBytes(0)); msg.Write(BitConverter.GetBytes(0L));
                        msg.Write(BitConverter.GetBytes(0)); msg.Write(BitConverter.GetBytes(1));
                        msg.Write(bytes);
                        stream.Write(msg.ToArray());
                    }
                    else if (opCode == OpMsg)
                    {
                        uint flags = BitConverter.ToUInt32(body, 0);
                        // With the checksum flag set, the last four bytes are only skipped and
                        // never checked, whereas MongoDB verifies that CRC-32C.
                        int pos = 4, end = body.Length - ((flags & 1) != 0 ? 4 : 0);
                        BsonDocument command = null;
                        var sequences = new List<(string, BsonArray)>();
                        while (pos < end)
                        {
                            byte kind = body[pos++];
                            if (kind == 0) command = ReadDocument(body, ref pos);
                            else
                            {
                                int sectionEnd = pos + BitConverter.ToInt32(body, pos);
                                int nameEnd = Array.IndexOf(body, (byte)0, pos + 4);
                                string name = System.Text.Encoding.UTF8.GetString(body, pos + 4, nameEnd - pos - 4);
                                pos = nameEnd + 1;
                                var docs = new BsonArray();
                                while (pos < sectionEnd) docs.Add(ReadDocument(body, ref pos));
                                sequences.Add((name, docs));
                            }
                        }
                        foreach (var (name, docs) in sequences) command[name] = docs;
                        var reply = RunCommand(command.GetValue("$db", "admin").AsString, command, connectionId);
                        if ((flags & 2) != 0) continue; // moreToCome: the client wants no answer
                        var bytes = reply.ToBson(null, new BsonBinaryWriterSettings { MaxDocumentSize = 48000000 });
                        var msg = new MemoryStream();
                        WriteHeader(msg, 16 + 5 + bytes.Length, requestId, OpMsg);
                        msg.Write(BitConverter.GetBytes(0)); msg.WriteByte(0);
                        msg.Write(bytes);
                        stream.Write(msg.ToArray());
                    }
                    else
                    {
                        // Any other opcode, OP_COMPRESSED among them, closes the connection
                        // without a reply, where MongoDB decompresses the message.
                        Console.Error.WriteLine("unsupported opCode " + opCode + ", closing connection " + connectionId);
                        return;
                    }
                }
            }
            catch (IOException) { }
            catch (Exception e) { Console.Error.WriteLine("connection " + connectionId + ": " + e); }
        }
    }

    static bool ReadExactly(Stream stream, byte[] buffer, int count)
    {
        int read = 0;
        while (read < count)
        {
            int n = stream.Read(buffer, read, count - read);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    static BsonDocument ReadDocument(byte[] data, ref int pos)
    {
        int size = BitConverter.ToInt32(data, pos);
        var doc = BsonSerializer.Deserialize<BsonDocument>(new MemoryStream(data, pos, size));
        pos += size;
        return doc;
    }

    static void WriteHeader(Stream s, int length, int responseTo, int opCode)
    {
        s.Write(BitConverter.GetBytes(length));
        s.Write(BitConverter.GetBytes(Interlocked.Increment(ref nextRequestId)));
        s.Write(BitConverter.GetBytes(responseTo));
        s.Write(BitConverter.GetBytes(opCode));
    }

    // ---- commands ----

    static BsonDocument Error(MongoError e) =>
        new BsonDocument { { "ok", 0.0 }, { "errmsg", e.Message }, { "code", e.Code } };

    static BsonDocument RunCommand(string db, BsonDocument cmd, int connectionId)
    {
        string name = cmd.ElementCount > 0 ? cmd.GetElement(0).Name : "";
        try
        {
            switch (name.ToLowerInvariant())
            {
                case "ismaster":
                case "hello":
                    return new BsonDocument {
                        { name == "hello" ? "isWritablePrimary" : "ismaster", true }, { "helloOk", true },
                        { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48000000 },
                        { "maxWriteBatchSize", 100000 }, { "localTime", DateTime.UtcNow },
                        { "minWireVersion", 0 }, { "maxWireVersion", 8 }, { "readOnly", false },
                        { "connectionId", connectionId }, { "ok", 1.0 } };
                case "buildinfo":
                    return new BsonDocument { { "version", "4.2.0" }, { "versionArray", new BsonArray { 4, 2, 0, 0 } },
                        { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "ok", 1.0 } };
                // This always reports no error and n of 0, whatever the connection's last write
                // did, unlike MongoDB.
                case "getlasterror":
                    return new BsonDocument { { "n", 0 }, { "err", BsonNull.Value }, { "connectionId", connectionId }, { "ok", 1.0 } };
                case "ping":
                // Sessions are not kept: endSessions does nothing, and the lsid and txnNumber of
                // other commands are never read, so a transaction gives no isolation or rollback.
                case "endsessions":
                    return new BsonDocument("ok", 1.0);
                case "find": return Find(db, cmd);
                case "getmore": return GetMore(cmd);
                case "killcursors": return KillCursors(cmd);
                case "insert": return Insert(db, cmd);
                case "update": return Update(db, cmd);
                case "delete": return Delete(db, cmd);
                case "count": return Count(db, cmd);
                default:
                    // Authentication commands such as saslStart land here too, so a client given
                    // credentials fails with error 59.
                    Console.Error.WriteLine("unsupported command: " + cmd.ToJson());
                    throw new MongoError(59, "no such command: '" + name + "'");
            }
        }
        catch (MongoError e) { return Error(e); }
    }

    static List<BsonDocument> Collection(string db, BsonDocument cmd)
    {
        string ns = db + "." + cmd[0].AsString;
        if (!Collections.TryGetValue(ns, out var docs)) Collections[ns] = docs = new List<BsonDocument>();
        return docs;
    }

    static BsonDocument Find(string db, BsonDocument cmd)
    {
        // sort and projection are refused with error 2 instead of being applied. Options such as
        // hint, collation and maxTimeMS are not read at all.
        foreach (var unsupported in new[] { "sort", "projection" })
            if (cmd.Contains(unsupported) && cmd[unsupported].AsBsonDocument.ElementCount > 0)
                throw new MongoError(2, unsupported + " is not supported by this stand-in");
        var filter = cmd.GetValue("filter", new BsonDocument()).AsBsonDocument;
        int skip = cmd.GetValue("skip", 0).ToInt32(), limit = Math.Abs(cmd.GetValue("limit", 0).ToInt32());
        bool singleBatch = cmd.GetValue("singleBatch", false).ToBoolean() || cmd.GetValue("limit", 0).ToInt32() < 0;
        List<BsonDocument> found;
        lock (Lock)
        {
            // stored documents are never changed in place, so they can be sent after the lock is left
            found = Collection(db, cmd).Where(d => Matches(d, filter)).Skip(skip).ToList();
        }
        if (limit > 0 && found.Count > limit) found.RemoveRange(limit, found.Count - limit);
        var cursor = new Cursor { Ns = db + "." + cmd[0].AsString, Docs = found };
        int batchSize = cmd.Contains("batchSize") ? cmd["batchSize"].ToInt32() : 101;
        return CursorReply(cursor, batchSize, "firstBatch", singleBatch);
    }

    static BsonDocument GetMore(BsonDocument cmd)
    {
        long id = cmd[0].ToInt64();
        Cursor cursor;
        lock (Lock)
        {
            // The collection named in getMore is not compared with the cursor's namespace, as
            // MongoDB does.
            if (!Cursors.Remove(id, out cursor)) throw new MongoError(43, "cursor id " + id + " not found");
        }
        return CursorReply(cursor, cmd.GetValue("batchSize", 0).ToInt32(), "nextBatch", false, id);
    }

    static BsonDocument CursorReply(Cursor cursor, int batchSize, string batchName, bool singleBatch, long id = 0)
    {
        var batch = new BsonArray();
        int bytes = 0;
        while (cursor.Pos < cursor.Docs.Count && (batchSize <= 0 || batch.Count < batchSize))
        {
            int size = cursor.Docs[cursor.Pos].ToBson().Length;
            if (batch.Count > 0 && bytes + size > MaxBatchBytes) break;
            bytes += size;
            batch.Add(cursor.Docs[cursor.Pos++]);
        }
        // A cursor kept here stays until it is exhausted or killed, whereas MongoDB closes idle
        // cursors, after ten minutes by default.
        if (singleBatch || cursor.Pos >= cursor.Docs.Count) id = 0;
        else lock (Lock)
        {
            if (id == 0) id = ++nextCursorId;
            Cursors[id] = cursor;
        }
        return new BsonDocument {
            { "cursor", new BsonDocument { { batchName, batch }, { "id", id }, { "ns", cursor.Ns } } }, { "ok", 1.0 } };
    }

    static BsonDocument KillCursors(BsonDocument cmd)
    {
        var killed = new BsonArray();
        var notFound = new BsonArray();
        lock (Lock)
        {
            foreach (var id in cmd["cursors"].AsBsonArray)
                (Cursors.Remove(id.ToInt64()) ? killed : notFound).Add(id);
        }
        return new BsonDocument { { "cursorsKilled", killed }, { "cursorsNotFound", notFound },
            { "cursorsAlive", new BsonArray() }, { "cursorsUnknown", new BsonArray() }, { "ok", 1.0 } };
    }

    static BsonDocument Insert(string db, BsonDocument cmd)
    {
        int n = 0;
        var errors = new BsonArray();
        lock (Lock)
        {
            var docs = Collection(db, cmd);
            foreach (BsonDocument doc in cmd["documents"].AsBsonArray)
            {
                if (!doc.Contains("_id")) doc.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                if (docs.Any(d => Equal(d["_id"], doc["_id"])))
                {
                    errors.Add(WriteError(n + errors.Count, new MongoError(11000, "E11000 duplicate key error _id: " + doc["_id"])));
                    if (cmd.GetValue("ordered", true).ToBoolean()) break;
                    continue;
                }
                docs.Add(doc);
                n++;
            }
        }
        return WriteReply(n, errors);
    }

    static BsonDocument Update(string db, BsonDocument cmd)
    {
        int n = 0, modified = 0, index = 0;
        var upserted = new BsonArray();
        var errors = new BsonArray();
        lock (Lock)
        {
            var docs = Collection(db, cmd);
            foreach (BsonDocument u in cmd["updates"].AsBsonArray)
            {
                try
                {
                    var q = u["q"].AsBsonDocument;
                    if (!u["u"].IsBsonDocument) throw new MongoError(2, "pipeline updates are not supported by this stand-in");
                    var update = u["u"].AsBsonDocument;
                    // arrayFilters, collation and hint are not read, so filtered positional
                    // updates are not applied.
                    bool multi = u.GetValue("multi", false).ToBoolean();
                    bool matched = false;
                    for (int i = 0; i < docs.Count; i++)
                    {
                        if (!Matches(docs[i], q)) continue;
                        matched = true;
                        n++;
                        var changed = Apply(docs[i], update);
                        if (!changed.Equals(docs[i])) { docs[i] = changed; modified++; }
                        if (!multi) break;
                    }
                    if (!matched && u.GetValue("upsert", false).ToBoolean())
                    {
                        var seed = new BsonDocument();
                        SeedFromFilter(seed, q);
                        var doc = Apply(seed, update);
                        if (!doc.Contains("_id")) doc.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                        docs.Add(doc);
                        n++;
                        upserted.Add(new BsonDocument { { "index", index }, { "_id", doc["_id"] } });
                    }
                }
                catch (MongoError e)
                {
                    errors.Add(WriteError(index, e));
                    if (cmd.GetValue("ordered", true).ToBoolean()) break;
                }
                index++;
            }
        }
        var reply = WriteReply(n, errors);
        reply.InsertAt(1, new BsonElement("nModified", modified));
        if (upserted.Count > 0) reply.InsertAt(2, new BsonElement("upserted", upserted));
        return reply;
    }

    static BsonDocument Delete(string db, BsonDocument cmd)
    {
        int n = 0, index = 0;
        var errors = new BsonArray();
        lock (Lock)
        {
            var docs = Collection(db, cmd);
            foreach (BsonDocument d in cmd["deletes"].AsBsonArray)
            {
                try
                {
                    var q = d["q"].AsBsonDocument;
                    if (d.GetValue("limit", 0).ToInt32() == 1)
                    {
                        int i = docs.FindIndex(doc => Matches(doc, q));
                        if (i >= 0) { docs.RemoveAt(i); n++; }
                    }
                    else n += docs.RemoveAll(doc => Matches(doc, q));
                }
                catch (MongoError e)
                {
                    errors.Add(WriteError(index, e));
                    if (cmd.GetValue("ordered", true).ToBoolean()) break;
                }
                index++;
            }
        }
        return WriteReply(n, errors);
    }

    static BsonDocument Count(string db, BsonDocument cmd)
    {
        var query = cmd.GetValue("query", new BsonDocument()).AsBsonDocument;
        int skip = cmd.GetValue("skip", 0).ToInt32(), limit = Math.Abs(cmd.GetValue("limit", 0).ToInt32());
        int n;
        lock (Lock)
        {
            n = Math.Max(0, Collection(db, cmd).Count(d => Matches(d, query)) - skip);
        }
        if (limit > 0) n = Math.Min(n, limit);
        return new BsonDocument { { "n", n }, { "ok", 1.0 } };
    }

    static BsonDocument WriteError(int index, MongoError e) =>
        new BsonDocument { { "index", index }, { "code", e.Code }, { "errmsg", e.Message } };

    static BsonDocument WriteReply(int n, BsonArray errors)
    {
        var reply = new BsonDocument("n", n);
        if (errors.Count > 0) reply["writeErrors"] = errors;
        reply["ok"] = 1.0;
        return reply;
    }

    // ---- queries ----

    static bool Matches(BsonDocument doc, BsonDocument filter)
    {
        foreach (var e in filter)
        {
            switch (e.Name)
            {
                case "$and": if (!e.Value.AsBsonArray.All(f => Matches(doc, f.AsBsonDocument))) return false; break;
                case "$or": if (!e.Value.AsBsonArray.Any(f => Matches(doc, f.AsBsonDocument))) return false; break;
                case "$comment": break;
                default:
                    // Of the top-level operators only $and, $or and $comment are known here. $nor,
                    // $expr, $text and $where end in error 2.
                    if (e.Name.StartsWith("$")) throw new MongoError(2, "unknown top level operator: " + e.Name);
                    var values = new List<BsonValue>();
                    Resolve(doc, e.Name.Split('.'), 0, values);
                    if (!MatchesCondition(values, e.Value)) return false;
                    break;
            }
        }
        return true;
    }

    // Collects the values a dotted path reaches; a C# null stands for "missing".
    // Paths go through arrays of documents, and a numeric part indexes an array.
    static void Resolve(BsonValue current, string[] parts, int i, List<BsonValue> values)
    {
        if (i == parts.Length) { values.Add(current); return; }
        if (current is BsonDocument doc)
        {
            if (doc.TryGetValue(parts[i], out var v)) Resolve(v, parts, i + 1, values);
            else values.Add(null);
        }
        else if (current is BsonArray array)
        {
            if (parts[i].All(char.IsDigit))
            {
                int index = int.Parse(parts[i]);
                if (index < array.Count) Resolve(array[index], parts, i + 1, values);
                else values.Add(null);
            }
            else
            {
                int before = values.Count;
                foreach (var item in array)
                    if (item is BsonDocument) Resolve(item, parts, i, values);
                if (values.Count == before) values.Add(null);
            }
        }
        else values.Add(null);
    }

    static bool IsOperatorDocument(BsonValue v) =>
        v is BsonDocument d && d.ElementCount > 0 && d.GetElement(0).Name.StartsWith("$");

    static bool MatchesCondition(List<BsonValue> values, BsonValue condition)
    {
        if (!IsOperatorDocument(condition)) return EqualsAny(values, condition);
        var ops = condition.AsBsonDocument;
        foreach (var op in ops)
        {
            var v = op.Value;
            bool ok;
            switch (op.Name)
            {
                case "$eq": ok = EqualsAny(values, v); break;
                case "$ne": ok = !EqualsAny(values, v); break;
                case "$in": ok = v.AsBsonArray.Any(x => EqualsAny(values, x)); break;
                case "$gt": ok = Expand(values).Any(x => Compare(x, v) > 0); break;
                case "$gte": ok = Expand(values).Any(x => Compare(x, v) >= 0); break;
                case "$lt": ok = Expand(values).Any(x => Compare(x, v) < 0); break;
                case "$lte": ok = Expand(values).Any(x => Compare(x, v) <= 0); break;
                case "$exists": ok = values.Any(x => x != null) == v.ToBoolean(); break;
                case "$elemMatch":
                    // {$elemMatch: {$gt: 1}} tests the elements themselves, {$elemMatch: {F: v}} their fields
                    string first = v.AsBsonDocument.ElementCount > 0 ? v.AsBsonDocument.GetElement(0).Name : "";
                    bool onValues = first.StartsWith("$") && first != "$and" && first != "$or";
                    ok = values.Any(x => x is BsonArray a && a.Any(item => onValues
                        ? MatchesCondition(new List<BsonValue> { item }, v)
                        : item is BsonDocument d && Matches(d, v.AsBsonDocument)));
                    break;
                case "$regex":
                    string options = ops.GetValue("$options", v is BsonRegularExpression r ? r.Options : "").AsString;
                    var regex = MakeRegex(v is BsonRegularExpression re ? re.Pattern : v.AsString, options);
                    ok = Expand(values).Any(x => x is BsonString s && regex.IsMatch(s.Value));
                    break;
                case "$options": ok = true; break;
                // MongoDB operators not listed above, such as $nin, $not, $all, $size, $type or
                // $mod, end in error 2 here.
                default: throw new MongoError(2, "unknown operator: " + op.Name);
            }
            if (!ok) return false;
        }
        return true;
    }

    // The values themselves, and the elements of those that are arrays.
    static IEnumerable<BsonValue> Expand(List<BsonValue> values)
    {
        foreach (var v in values)
        {
            if (v == null) continue;
            yield return v;
            if (v is BsonArray a) foreach (var item in a) yield return item;
        }
    }

    static bool EqualsAny(List<BsonValue> values, BsonValue wanted)
    {
        if (wanted.IsBsonNull) return values.Any(x => x == null) || Expand(values).Any(x => x.IsBsonNull);
        if (wanted is BsonRegularExpression re)
        {
            var regex = MakeRegex(re.Pattern, re.Options);
            return Expand(values).Any(x => x is BsonString s ? regex.IsMatch(s.Value) : x.Equals(re));
        }
        return Expand(values).Any(x => Equal(x, wanted));
    }

    static Regex MakeRegex(string pattern, string options)
    {
        var o = RegexOptions.CultureInvariant;
        // Option letters other than i, m, s and x are dropped. The pattern is compiled by .NET
        // Regex rather than by PCRE as in MongoDB, so some patterns match otherwise.
        foreach (char c in options)
            o |= c == 'i' ? RegexOptions.IgnoreCase : c == 'm' ? RegexOptions.Multiline
               : c == 's' ? RegexOptions.Singleline : c == 'x' ? RegexOptions.IgnorePatternWhitespace : 0;
        try { return new Regex(pattern, o); }
        catch (ArgumentException e) { throw new MongoError(51091, "Regular expression is invalid: " + e.Message); }
    }

    static bool Equal(BsonValue a, BsonValue b)
    {
        if (a.IsNumeric && b.IsNumeric) return Compare(a, b) == 0;
        if (a is BsonDocument da && b is BsonDocument db)
            return da.ElementCount == db.ElementCount && Enumerable.Range(0, da.ElementCount)
                .All(i => da.GetElement(i).Name == db.GetElement(i).Name && Equal(da[i], db[i]));
        if (a is BsonArray aa && b is BsonArray ab)
            return aa.Count == ab.Count && Enumerable.Range(0, aa.Count).All(i => Equal(aa[i], ab[i]));
        return a.Equals(b);
    }

    // Orders values of the same kind (numbers of any type together); null when they can't be compared.
    static int? Compare(BsonValue a, BsonValue b)
    {
        if (a.IsNumeric && b.IsNumeric)
        {
            if ((a.IsInt32 || a.IsInt64) && (b.IsInt32 || b.IsInt64)) return a.ToInt64().CompareTo(b.ToInt64());
            if (a.IsDecimal128 || b.IsDecimal128) return a.ToDecimal().CompareTo(b.ToDecimal());
            return a.ToDouble().CompareTo(b.ToDouble());
        }
        if (a.BsonType != b.BsonType) return null;
        switch (a.BsonType)
        {
            case BsonType.String: return string.CompareOrdinal(a.AsString, b.AsString);
            case BsonType.DateTime: return a.AsBsonDateTime.MillisecondsSinceEpoch.CompareTo(b.AsBsonDateTime.MillisecondsSinceEpoch);
            case BsonType.ObjectId: return a.AsObjectId.CompareTo(b.AsObjectId);
            case BsonType.Boolean: return a.AsBoolean.CompareTo(b.AsBoolean);
            case BsonType.Timestamp: return a.AsBsonTimestamp.CompareTo(b.AsBsonTimestamp);
            // Documents, arrays and the other remaining types compare only as equal or not, so $gt
            // or $lt against them never matches. MongoDB orders them field by field.
            default: return Equal(a, b) ? 0 : null;
        }
    }

    // ---- updates ----

    // Returns the updated copy of doc; the stored document itself is left as it is.
    static BsonDocument Apply(BsonDocument doc, BsonDocument update)
    {
        if (!IsOperatorDocument(update))
        {
            var replaced = new BsonDocument();
            // When the stored document has an _id, a replacement's differing _id is dropped
            // silently. MongoDB fails such an update because _id cannot change.
            if (doc.Contains("_id")) replaced["_id"] = doc["_id"];
            foreach (var e in update)
                if (e.Name != "_id" || !doc.Contains("_id")) replaced[e.Name] = e.Value;
            return replaced;
        }
        var result = doc.DeepClone().AsBsonDocument;
        foreach (var op in update)
        {
            foreach (var field in op.Value.AsBsonDocument)
            {
                switch (op.Name)
                {
                    case "$set":
                        SetPath(result, field.Name, field.Value);
                        break;
                    case "$push":
                    case "$addToSet":
                        var array = ArrayAt(result, field.Name, true);
                        // With $each, the modifiers $position, $slice and $sort are ignored,
                        // though MongoDB applies them.
                        var items = field.Value is BsonDocument each && each.Contains("$each")
                            ? each["$each"].AsBsonArray : new BsonArray { field.Value };
                        foreach (var item in items)
                            if (op.Name == "$push" || !array.Any(x => Equal(x, item))) array.Add(item);
                        break;
                    case "$pull":
                        var from = ArrayAt(result, field.Name, false);
                        if (from == null) break;
                        var keep = from.Where(x => !(field.Value is BsonDocument cond
                            ? (IsOperatorDocument(cond) ? MatchesCondition(new List<BsonValue> { x }, cond) : x is BsonDocument d && Matches(d, cond))
                            : Equal(x, field.Value))).ToList();
                        from.Clear();
                        from.AddRange(keep);
                        break;
                    default:
                        // Only $set, $push, $addToSet and $pull are applied. $inc, $unset,
                        // $setOnInsert and the other MongoDB update operators end in error 9.
                        throw new MongoError(9, "update operator " + op.Name + " is not supported by this stand-in");
                }
            }
        }
        return result;
    }

    static void SetPath(BsonDocument doc, string path, BsonValue value)
    {
        var parts = path.Split('.');
        BsonValue current = doc;
        for (int i = 0; i < parts.Length; i++)
        {
            bool last = i == parts.Length - 1;
            if (current is BsonDocument d)
            {
                if (last) { d[parts[i]] = value; return; }
                // A null in the middle of the path is replaced by a new document here, where
                // MongoDB refuses with error 28 to create a field inside null.
                if (!d.Contains(parts[i]) || d[parts[i]].IsBsonNull) d[parts[i]] = new BsonDocument();
                current = d[parts[i]];
            }
            else if (current is BsonArray a && int.TryParse(parts[i], out int index))
            {
                while (a.Count <= index) a.Add(BsonNull.Value);
                if (last) { a[index] = value; return; }
                if (a[index].IsBsonNull) a[index] = new BsonDocument();
                current = a[index];
            }
            else throw new MongoError(28, "cannot create field '" + parts[i] + "' in path " + path);
        }
    }

    static BsonArray ArrayAt(BsonDocument doc, string path, bool create)
    {
        var values = new List<BsonValue>();
        Resolve(doc, path.Split('.'), 0, values);
        var found = values.Count == 1 ? values[0] : null;
        if (found == null || found.IsBsonNull)
        {
            if (!create) return null;
            SetPath(doc, path, found = new BsonArray());
        }
        if (!found.IsBsonArray) throw new MongoError(2, "the field " + path + " is not an array");
        return found.AsBsonArray;
    }

    // An upsert starts from the filter's equality fields.
    static void SeedFromFilter(BsonDocument seed, BsonDocument filter)
    {
        foreach (var e in filter)
        {
            if (e.Name == "$and") foreach (var f in e.Value.AsBsonArray) SeedFromFilter(seed, f.AsBsonDocument);
            else if (!e.Name.StartsWith("$") && !IsOperatorDocument(e.Value)) SetPath(seed, e.Name, e.Value);
            else if (!e.Name.StartsWith("$") && e.Value.AsBsonDocument.Contains("$eq")) SetPath(seed, e.Name, e.Value["$eq"]);
        }
    }
}
