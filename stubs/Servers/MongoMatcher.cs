// Stand-in for a MongoDB server's query engine: filters, $set updates and $group on BSON documents.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MongoDB.Bson;

namespace ValteVik.Stubs.Servers
{
    internal static class MongoMatcher
    {
        public static bool Match(BsonDocument doc, BsonDocument filter)
        {
            foreach (var e in filter)
            {
                // Only $and and $or are handled as top-level operators in this stub; any other,
                // such as $nor, throws code 2, whereas MongoDB supports $nor.
                if (e.Name == "$and" || e.Name == "$or")
                {
                    var parts = e.Value.AsBsonArray;
                    if (parts.Count == 0) throw new MongoError(2, $"{e.Name} must be a nonempty array");
                    int hits = parts.Count(f => Match(doc, f.AsBsonDocument));
                    if (e.Name == "$and" ? hits < parts.Count : hits == 0) return false;
                }
                else if (e.Name.StartsWith("$")) throw new MongoError(2, "unknown top level operator: " + e.Name);
                else if (!MatchField(Resolve(doc, e.Name), e.Value)) return false;
            }
            return true;
        }

        public static List<BsonValue> Resolve(BsonValue doc, string path)
        {
            var found = new List<BsonValue>();
            Walk(doc, path.Split('.'), 0, found);
            return found;
        }

        private static void Walk(BsonValue v, string[] parts, int i, List<BsonValue> found)
        {
            if (i == parts.Length) found.Add(v);
            else if (v is BsonDocument d && d.TryGetValue(parts[i], out var child)) Walk(child, parts, i + 1, found);
            else if (v is BsonArray a)
            {
                if (int.TryParse(parts[i], out int k) && k >= 0 && k < a.Count) Walk(a[k], parts, i + 1, found);
                foreach (var x in a.OfType<BsonDocument>()) Walk(x, parts, i, found);
            }
        }

        private static IEnumerable<BsonValue> Expand(BsonValue v) => v is BsonArray a ? a.Prepend(v) : new[] { v };

        private static bool IsOperators(BsonValue v) => v is BsonDocument d && d.ElementCount > 0 && d.GetElement(0).Name.StartsWith("$");

        private static bool MatchField(List<BsonValue> values, BsonValue cond)
        {
            if (!IsOperators(cond)) return Eq(values, cond);
            var ops = cond.AsBsonDocument;
            foreach (var op in ops)
                if (!MatchOp(values, op.Name, op.Value)) return false;
            return true;
        }

        private static bool Eq(List<BsonValue> values, BsonValue c)
        {
            if (c is BsonRegularExpression re) return values.SelectMany(Expand).Any(x => RegexMatch(x, re));
            if (c.IsBsonNull && values.Count == 0) return true;
            return values.SelectMany(Expand).Any(x => Compare(x, c) == 0);
        }

        /// <summary>
        /// Only $in, $gte, $lt, $lte and $elemMatch are known to this stub. $eq, $ne, $gt, $nin,
        /// $exists and the other query operators throw code 2 here, whereas MongoDB supports them.
        /// </summary>
        private static bool MatchOp(List<BsonValue> values, string op, BsonValue c)
        {
            switch (op)
            {
                case "$in": return c.AsBsonArray.Any(x => Eq(values, x));
                case "$gte": return Ordered(values, c, r => r >= 0) || c.IsBsonNull && values.Count == 0;
                case "$lt": return Ordered(values, c, r => r < 0);
                case "$lte": return Ordered(values, c, r => r <= 0) || c.IsBsonNull && values.Count == 0;
                // This $elemMatch only tests document elements against a query. An array of
                // scalars never matches, and an operator condition such as {$gte: 80} throws once
                // it meets a document element. MongoDB applies such conditions to each element.
                case "$elemMatch": return values.OfType<BsonArray>().Any(a => a.Any(x => x is BsonDocument xd && Match(xd, c.AsBsonDocument)));
                default: throw new MongoError(2, "unknown operator: " + op);
            }
        }

        private static bool Ordered(List<BsonValue> values, BsonValue c, Func<int, bool> test) =>
            values.SelectMany(Expand).Any(x => Rank(x) == Rank(c) && test(Compare(x, c)));

        private static bool RegexMatch(BsonValue v, BsonRegularExpression re)
        {
            if (!v.IsString) return false;
            var options = RegexOptions.CultureInvariant;
            foreach (char o in re.Options)
                options |= o == 'i' ? RegexOptions.IgnoreCase : o == 'm' ? RegexOptions.Multiline : o == 's' ? RegexOptions.Singleline : o == 'x' ? RegexOptions.IgnorePatternWhitespace : 0;
            return Regex.IsMatch(v.AsString, re.Pattern, options);
        }

        private static int Rank(BsonValue v)
        {
            switch (v.BsonType)
            {
                case BsonType.MinKey: return 0;
                case BsonType.Null: case BsonType.Undefined: return 1;
                case BsonType.Int32: case BsonType.Int64: case BsonType.Double: case BsonType.Decimal128: return 2;
                case BsonType.String: case BsonType.Symbol: return 3;
                case BsonType.Document: return 4;
                case BsonType.Array: return 5;
                case BsonType.Binary: return 6;
                case BsonType.ObjectId: return 7;
                case BsonType.Boolean: return 8;
                case BsonType.DateTime: return 9;
                case BsonType.Timestamp: return 10;
                case BsonType.RegularExpression: return 11;
                case BsonType.MaxKey: return 13;
                default: return 12;
            }
        }

        public static int Compare(BsonValue a, BsonValue b)
        {
            int ra = Rank(a), rb = Rank(b);
            if (ra != rb) return ra.CompareTo(rb);
            switch (ra)
            {
                case 2: return CompareNumbers(a, b);
                case 3: return string.CompareOrdinal(a.ToString(), b.ToString());
                case 4:
                    var da = a.AsBsonDocument;
                    var db = b.AsBsonDocument;
                    for (int i = 0; i < Math.Min(da.ElementCount, db.ElementCount); i++)
                    {
                        var ea = da.GetElement(i);
                        var eb = db.GetElement(i);
                        int c = Rank(ea.Value).CompareTo(Rank(eb.Value));
                        if (c == 0) c = string.CompareOrdinal(ea.Name, eb.Name);
                        if (c == 0) c = Compare(ea.Value, eb.Value);
                        if (c != 0) return c;
                    }
                    return da.ElementCount.CompareTo(db.ElementCount);
                case 5:
                    var aa = a.AsBsonArray;
                    var ab = b.AsBsonArray;
                    for (int i = 0; i < Math.Min(aa.Count, ab.Count); i++)
                    {
                        int c = Compare(aa[i], ab[i]);
                        if (c != 0) return c;
                    }
                    return aa.Count.CompareTo(ab.Count);
                case 6:
                    var ba = a.AsBsonBinaryData;
                    var bb = b.AsBsonBinaryData;
                    if (ba.Bytes.Length != bb.Bytes.Length) return ba.Bytes.Length.CompareTo(bb.Bytes.Length);
                    if (ba.SubType != bb.SubType) return ba.SubType.CompareTo(bb.SubType);
                    return ((IStructuralComparable)ba.Bytes).CompareTo(bb.Bytes, Comparer<byte>.Default);
                case 7: return a.AsObjectId.CompareTo(b.AsObjectId);
                case 8: return a.AsBoolean.CompareTo(b.AsBoolean);
                case 9: return a.AsBsonDateTime.MillisecondsSinceEpoch.CompareTo(b.AsBsonDateTime.MillisecondsSinceEpoch);
                case 10: return a.AsBsonTimestamp.Value.CompareTo(b.AsBsonTimestamp.Value);
                case 11: return string.CompareOrdinal(a.ToString(), b.ToString());
                default: return 0;
            }
        }

        private static int CompareNumbers(BsonValue a, BsonValue b)
        {
            if ((a.IsInt32 || a.IsInt64) && (b.IsInt32 || b.IsInt64)) return a.ToInt64().CompareTo(b.ToInt64());
            if ((a.IsDecimal128 || b.IsDecimal128) && ToDecimal(a, out var x) && ToDecimal(b, out var y)) return x.CompareTo(y);
            return a.ToDouble().CompareTo(b.ToDouble());
        }

        private static bool ToDecimal(BsonValue v, out decimal d)
        {
            try { d = v.ToDecimal(); return true; }
            catch (Exception e) when (e is OverflowException || e is InvalidCastException) { d = 0; return false; }
        }

        public static void IdFirst(BsonDocument doc)
        {
            var id = doc.GetValue("_id", null) ?? ObjectId.GenerateNewId();
            doc.Remove("_id");
            doc.InsertAt(0, new BsonElement("_id", id));
        }

        public static BsonDocument Seed(BsonDocument filter)
        {
            var doc = new BsonDocument();
            foreach (var e in filter)
            {
                if (e.Name == "$and")
                    foreach (BsonDocument f in e.Value.AsBsonArray) doc.Merge(Seed(f), true);
                if (e.Name.StartsWith("$") || e.Value is BsonRegularExpression) continue;
                if (!IsOperators(e.Value)) SetPath(doc, e.Name, e.Value);
            }
            return doc;
        }

        public static BsonDocument Replace(BsonDocument old, BsonDocument replacement)
        {
            var doc = new BsonDocument();
            if (old.Contains("_id")) doc.Add("_id", old["_id"]);
            foreach (var e in replacement) doc[e.Name] = e.Value;
            return doc;
        }

        /// <summary>
        /// Only $set is applied in this stub. $inc, $unset, $push and the other update operators
        /// throw code 9 here once they name a field, whereas MongoDB carries them out.
        /// </summary>
        public static BsonDocument ApplyUpdate(BsonDocument doc, BsonDocument update)
        {
            foreach (var op in update)
                foreach (var f in op.Value.AsBsonDocument)
                {
                    if (op.Name != "$set") throw new MongoError(9, $"Unknown modifier: {op.Name}. Expected a valid update modifier or pipeline-style update specified as an array");
                    SetPath(doc, f.Name, f.Value);
                }
            return doc;
        }

        private static BsonValue Add(BsonValue a, BsonValue b)
        {
            if (a.IsDecimal128 || b.IsDecimal128) return new BsonDecimal128(new Decimal128(a.ToDecimal() + b.ToDecimal()));
            if (a.IsDouble || b.IsDouble) return a.ToDouble() + b.ToDouble();
            long sum = a.ToInt64() + b.ToInt64();
            return a.IsInt32 && b.IsInt32 && sum >= int.MinValue && sum <= int.MaxValue ? (BsonValue)(int)sum : sum;
        }

        private static BsonValue Child(BsonValue container, string key)
        {
            if (container is BsonDocument d) return d.GetValue(key, null);
            return container is BsonArray a && int.TryParse(key, out int k) && k >= 0 && k < a.Count ? a[k] : null;
        }

        private static BsonValue Parent(BsonDocument doc, string path, out string last)
        {
            var parts = path.Split('.');
            // Positional paths ($, $[] and $[name]) throw code 2 in this stub, whereas MongoDB
            // resolves them against the array elements the filter matched.
            if (parts.Any(p => p.StartsWith("$"))) throw new MongoError(2, "positional update operators are not supported: " + path);
            last = parts[parts.Length - 1];
            BsonValue v = doc;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                var next = Child(v, parts[i]);
                if (next == null)
                {
                    if (!(v is BsonDocument vd)) throw new MongoError(28, $"Cannot create field '{parts[i]}' in element {v}");
                    vd[parts[i]] = next = new BsonDocument();
                }
                if (!next.IsBsonDocument && !next.IsBsonArray)
                    throw new MongoError(28, $"Cannot create field '{parts[i + 1]}' in element {{{parts[i]}: {next}}}");
                v = next;
            }
            return v;
        }

        private static void SetPath(BsonDocument doc, string path, BsonValue value)
        {
            var parent = Parent(doc, path, out var last);
            if (parent is BsonDocument d) { d[last] = value; return; }
            var a = parent.AsBsonArray;
            if (!int.TryParse(last, out int k) || k < 0) throw new MongoError(28, $"Cannot create field '{last}' in element {a}");
            while (a.Count <= k) a.Add(BsonNull.Value);
            a[k] = value;
        }

        public static List<BsonDocument> Group(IEnumerable<BsonDocument> docs, BsonDocument spec)
        {
            var groups = new List<BsonDocument>();
            foreach (var doc in docs)
            {
                var key = Eval(spec["_id"], doc);
                var group = groups.FirstOrDefault(g => Compare(g["_id"], key) == 0);
                if (group == null)
                {
                    groups.Add(group = new BsonDocument("_id", key));
                    foreach (var e in spec.Where(e => e.Name != "_id")) group[e.Name] = 0;
                }
                foreach (var e in spec.Where(e => e.Name != "_id"))
                {
                    var acc = e.Value.AsBsonDocument.GetElement(0);
                    // $sum is the only accumulator in this stub. $avg, $min, $max, $push and the
                    // others throw code 15952 here, whereas MongoDB supports them.
                    if (acc.Name != "$sum") throw new MongoError(15952, "unknown group operator '" + acc.Name + "'");
                    var v = Eval(acc.Value, doc);
                    if (v.IsNumeric) group[e.Name] = Add(group[e.Name], v);
                }
            }
            return groups;
        }

        private static BsonValue Eval(BsonValue expr, BsonDocument doc)
        {
            // A field path that reaches through an array of documents gives only the first value
            // found here, whereas MongoDB gives an array of all those values.
            if (expr.IsString && expr.AsString.StartsWith("$")) return Resolve(doc, expr.AsString.Substring(1)).FirstOrDefault() ?? BsonNull.Value;
            // Expression operators such as $add or $concat throw code 2 in this stub, whereas
            // MongoDB evaluates them.
            if (IsOperators(expr)) throw new MongoError(2, "expression operators are not supported: " + expr.AsBsonDocument.GetElement(0).Name);
            if (expr is BsonDocument d) return new BsonDocument(d.Select(e => new BsonElement(e.Name, Eval(e.Value, doc))));
            return expr;
        }
    }
}
