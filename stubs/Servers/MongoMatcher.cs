// Stand-in for a MongoDB server's query engine: filters, sort, projection, updates and $group on BSON documents.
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
                if (e.Name == "$and" || e.Name == "$or" || e.Name == "$nor")
                {
                    var parts = e.Value.AsBsonArray;
                    if (parts.Count == 0) throw new MongoError(2, $"{e.Name} must be a nonempty array");
                    int hits = parts.Count(f => Match(doc, f.AsBsonDocument));
                    if (e.Name == "$and" ? hits < parts.Count : e.Name == "$or" ? hits == 0 : hits > 0) return false;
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
                if (op.Name != "$options" && !MatchOp(values, op.Name, op.Value, ops)) return false;
            return true;
        }

        private static bool Eq(List<BsonValue> values, BsonValue c)
        {
            if (c is BsonRegularExpression re) return values.SelectMany(Expand).Any(x => RegexMatch(x, re));
            if (c.IsBsonNull && values.Count == 0) return true;
            return values.SelectMany(Expand).Any(x => Compare(x, c) == 0);
        }

        private static bool MatchOp(List<BsonValue> values, string op, BsonValue c, BsonDocument ops)
        {
            switch (op)
            {
                case "$eq": return Eq(values, c);
                case "$ne": return !Eq(values, c);
                case "$in": return c.AsBsonArray.Any(x => Eq(values, x));
                case "$nin": return !c.AsBsonArray.Any(x => Eq(values, x));
                case "$all": return c.AsBsonArray.Count > 0 && c.AsBsonArray.All(x => IsOperators(x) ? MatchField(values, x) : Eq(values, x));
                case "$gt": return Ordered(values, c, r => r > 0);
                case "$gte": return Ordered(values, c, r => r >= 0) || c.IsBsonNull && values.Count == 0;
                case "$lt": return Ordered(values, c, r => r < 0);
                case "$lte": return Ordered(values, c, r => r <= 0) || c.IsBsonNull && values.Count == 0;
                case "$exists": return values.Count > 0 == c.ToBoolean();
                case "$size": return values.Any(v => v is BsonArray a && a.Count == c.ToInt32());
                case "$regex":
                    var options = ops.GetValue("$options", c is BsonRegularExpression r ? r.Options : "").AsString;
                    var re = new BsonRegularExpression(c is BsonRegularExpression r2 ? r2.Pattern : c.AsString, options);
                    return values.SelectMany(Expand).Any(x => RegexMatch(x, re));
                case "$not":
                    if (!(c is BsonRegularExpression) && !IsOperators(c)) throw new MongoError(2, "$not needs a regex or a document");
                    return !MatchField(values, c);
                case "$elemMatch":
                    var q = c.AsBsonDocument;
                    bool onValues = IsOperators(q) && !new[] { "$and", "$or", "$nor" }.Contains(q.GetElement(0).Name);
                    return values.OfType<BsonArray>().Any(a => a.Any(x => onValues ? MatchField(new List<BsonValue> { x }, q) : x is BsonDocument xd && Match(xd, q)));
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

        public static List<BsonDocument> Sort(IEnumerable<BsonDocument> docs, BsonDocument sort)
        {
            if (sort == null || sort.ElementCount == 0) return docs.ToList();
            if (sort.Values.Any(v => !v.IsNumeric)) throw new MongoError(2, "only numeric sort directions are supported");
            return docs.OrderBy(d => d, Comparer<BsonDocument>.Create((x, y) =>
            {
                foreach (var e in sort)
                {
                    int dir = e.Value.ToDouble() < 0 ? -1 : 1;
                    int c = Compare(SortKey(x, e.Name, dir), SortKey(y, e.Name, dir));
                    if (c != 0) return dir * c;
                }
                return 0;
            })).ToList();
        }

        private static BsonValue SortKey(BsonDocument doc, string path, int dir)
        {
            var keys = Resolve(doc, path).SelectMany(v => v is BsonArray a ? a.AsEnumerable() : new[] { v }).ToList();
            if (keys.Count == 0) return BsonNull.Value;
            keys.Sort(Compare);
            return dir > 0 ? keys[0] : keys[keys.Count - 1];
        }

        public static BsonDocument Project(BsonDocument doc, BsonDocument projection)
        {
            if (projection.Values.Any(v => !v.IsNumeric && !v.IsBoolean)) throw new MongoError(2, "only inclusion and exclusion projections are supported");
            bool include = projection.Any(e => e.Name != "_id" && e.Value.ToBoolean()) || projection.All(e => e.Name == "_id" && e.Value.ToBoolean());
            var tree = new BsonDocument();
            foreach (var e in projection.Where(e => e.Name != "_id" && e.Value.ToBoolean() == include)) AddPath(tree, e.Name);
            if (projection.GetValue("_id", true).ToBoolean() == include) AddPath(tree, "_id");
            return ProjectTree(doc, tree, include);
        }

        private static void AddPath(BsonDocument tree, string path)
        {
            var parts = path.Split('.');
            for (int i = 0; i < parts.Length - 1; i++)
            {
                if (!(tree.GetValue(parts[i], null) is BsonDocument sub)) tree[parts[i]] = sub = new BsonDocument();
                tree = sub;
            }
            tree[parts[parts.Length - 1]] = true;
        }

        private static BsonDocument ProjectTree(BsonDocument doc, BsonDocument tree, bool include)
        {
            var result = new BsonDocument();
            foreach (var e in doc)
            {
                var node = tree.GetValue(e.Name, null);
                if (node == null) { if (!include) result.Add(e); }
                else if (node is BsonDocument sub)
                {
                    if (e.Value is BsonDocument d) result.Add(e.Name, ProjectTree(d, sub, include));
                    else if (e.Value is BsonArray a) result.Add(e.Name, new BsonArray(a.Where(x => x is BsonDocument || !include).Select(x => x is BsonDocument xd ? ProjectTree(xd, sub, include) : x)));
                    else if (!include) result.Add(e);
                }
                else if (include) result.Add(e);
            }
            return result;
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
                else if (e.Value.AsBsonDocument.ElementCount == 1 && e.Value.AsBsonDocument.Contains("$eq")) SetPath(doc, e.Name, e.Value["$eq"]);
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

        public static BsonDocument ApplyUpdate(BsonDocument doc, BsonDocument update, bool inserting)
        {
            foreach (var op in update)
                foreach (var f in op.Value.AsBsonDocument)
                {
                    switch (op.Name)
                    {
                        case "$set": SetPath(doc, f.Name, f.Value); break;
                        case "$setOnInsert": if (inserting) SetPath(doc, f.Name, f.Value); break;
                        case "$unset": Unset(doc, f.Name); break;
                        case "$inc":
                            var current = GetPath(doc, f.Name);
                            if (!f.Value.IsNumeric) throw new MongoError(14, "Cannot increment with non-numeric argument: " + f.Name);
                            if (current != null && !current.IsNumeric) throw new MongoError(14, $"Cannot apply $inc to a value of non-numeric type. {{ {f.Name}: {current} }}");
                            SetPath(doc, f.Name, current == null ? f.Value : Add(current, f.Value));
                            break;
                        case "$push":
                        case "$addToSet":
                            var array = ArrayAt(doc, f.Name, op.Name, true);
                            var items = f.Value is BsonDocument each && each.Contains("$each") ? each["$each"].AsBsonArray : new BsonArray { f.Value };
                            foreach (var item in items)
                                if (op.Name == "$push" || !array.Any(x => Compare(x, item) == 0)) array.Add(item);
                            break;
                        case "$pull":
                            var list = ArrayAt(doc, f.Name, op.Name, false);
                            var gone = list?.Where(x => IsOperators(f.Value) ? MatchField(new List<BsonValue> { x }, f.Value)
                                : f.Value is BsonDocument q ? x is BsonDocument xd && Match(xd, q) : Eq(new List<BsonValue> { x }, f.Value)).ToList();
                            gone?.ForEach(x => list.Remove(x));
                            break;
                        default: throw new MongoError(9, $"Unknown modifier: {op.Name}. Expected a valid update modifier or pipeline-style update specified as an array");
                    }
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

        private static BsonArray ArrayAt(BsonDocument doc, string path, string op, bool create)
        {
            var value = GetPath(doc, path);
            if (value == null && create) SetPath(doc, path, value = new BsonArray());
            if (value != null && !value.IsBsonArray) throw new MongoError(2, $"The field '{path}' must be an array for {op} but is of type {value.BsonType}");
            return value?.AsBsonArray;
        }

        private static BsonValue Child(BsonValue container, string key)
        {
            if (container is BsonDocument d) return d.GetValue(key, null);
            return container is BsonArray a && int.TryParse(key, out int k) && k >= 0 && k < a.Count ? a[k] : null;
        }

        private static BsonValue GetPath(BsonDocument doc, string path)
        {
            BsonValue v = doc;
            foreach (var part in path.Split('.'))
                if ((v = Child(v, part)) == null) return null;
            return v;
        }

        private static BsonValue Parent(BsonDocument doc, string path, bool create, out string last)
        {
            var parts = path.Split('.');
            if (parts.Any(p => p.StartsWith("$"))) throw new MongoError(2, "positional update operators are not supported: " + path);
            last = parts[parts.Length - 1];
            BsonValue v = doc;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                var next = Child(v, parts[i]);
                if (next == null)
                {
                    if (!create) return null;
                    if (!(v is BsonDocument vd)) throw new MongoError(28, $"Cannot create field '{parts[i]}' in element {v}");
                    vd[parts[i]] = next = new BsonDocument();
                }
                if (!next.IsBsonDocument && !next.IsBsonArray)
                {
                    if (!create) return null;
                    throw new MongoError(28, $"Cannot create field '{parts[i + 1]}' in element {{{parts[i]}: {next}}}");
                }
                v = next;
            }
            return v;
        }

        private static void SetPath(BsonDocument doc, string path, BsonValue value)
        {
            var parent = Parent(doc, path, true, out var last);
            if (parent is BsonDocument d) { d[last] = value; return; }
            var a = parent.AsBsonArray;
            if (!int.TryParse(last, out int k) || k < 0) throw new MongoError(28, $"Cannot create field '{last}' in element {a}");
            while (a.Count <= k) a.Add(BsonNull.Value);
            a[k] = value;
        }

        private static void Unset(BsonDocument doc, string path)
        {
            var parent = Parent(doc, path, false, out var last);
            if (parent is BsonDocument d) d.Remove(last);
            else if (parent is BsonArray a && int.TryParse(last, out int k) && k >= 0 && k < a.Count) a[k] = BsonNull.Value;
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
                    if (acc.Name != "$sum") throw new MongoError(15952, "unknown group operator '" + acc.Name + "'");
                    var v = Eval(acc.Value, doc);
                    if (v.IsNumeric) group[e.Name] = Add(group[e.Name], v);
                }
            }
            return groups;
        }

        private static BsonValue Eval(BsonValue expr, BsonDocument doc)
        {
            if (expr.IsString && expr.AsString.StartsWith("$")) return Resolve(doc, expr.AsString.Substring(1)).FirstOrDefault() ?? BsonNull.Value;
            if (IsOperators(expr)) throw new MongoError(2, "expression operators are not supported: " + expr.AsBsonDocument.GetElement(0).Name);
            if (expr is BsonDocument d) return new BsonDocument(d.Select(e => new BsonElement(e.Name, Eval(e.Value, doc))));
            return expr;
        }
    }
}
