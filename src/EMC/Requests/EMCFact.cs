/*
 * Represents a fact stored in MongoDB as a tree: each fact may hold a value table, nested subFacts
 * and a name-to-list map of string values. The AddValue overloads create the map on first use and
 * append to a list that already exists, and GetValue and GetValues read it back. GetIds walks the
 * whole tree to gather the ids it references.
 */
using System.Collections.Generic;
using MongoDB.Bson.Serialization.Attributes;

namespace ValteVik.EMC.Requests
{
    public class EMCFact
    {
        /// <summary>
        /// id, level and levelb are value types and are never null, so BsonIgnoreIfNull never drops
        /// them.
        /// </summary>
        [BsonElement, BsonIgnoreIfNull] public ulong id { get; set; }
        [BsonElement, BsonIgnoreIfNull] public uint level { get; set; }
        [BsonIgnoreIfNull, BsonElement] public uint levelb { get; set; }
        [BsonElement, BsonIgnoreIfNull] public double? status { get; set; }
        [BsonElement, BsonIgnoreIfNull] public double? value_a { get; set; }
        [BsonElement, BsonIgnoreIfNull] public double? value_b { get; set; }
        [BsonElement, BsonIgnoreIfNull] public double? value_c { get; set; }
        [BsonElement, BsonIgnoreIfNull] public double? value_d { get; set; }
        [BsonElement, BsonIgnoreIfNull] public List<EMCValTab> valueTable { get; set; }
        [BsonElement, BsonIgnoreIfNull] public List<EMCFact> subFacts { get; set; }
        [BsonElement, BsonIgnoreIfNull]
        public Dictionary<string, List<string>> values { get; set; }

        public void AddValue(string valname, string value)
        {
            if (values == null)
            {
                values = new Dictionary<string, List<string>>();
                // Calling AddValue("a","x") and then AddValue("a","y") leaves a mapped to
                // ["x","y"].
                values.Add(valname, new List<string>(1) { value });
            }
            else
            {
                if (values.TryGetValue(valname, out var v))
                {
                    v.Add(value);
                }
                else
                {
                    values.Add(valname, new List<string>(1) { value });
                }
            }
        }

        public void AddValue(string valname, List<string> value)
        {
            if (values == null)
            {
                values = new Dictionary<string, List<string>>();
                // The caller's list is stored itself, not copied, so later changes to it show up
                // in the fact. On an existing key, AddRange copies the elements instead.
                values.Add(valname, value);
            }
            else
            {
                if (values.TryGetValue(valname, out var v))
                {
                    v.AddRange(value);
                }
                else
                {
                    values.Add(valname, value);
                }
            }
        }

        public List<string> GetValues(string valname)
        {
            if (values == null)
                return null;

            values.TryGetValue(valname, out var v);
            // Returns the stored list itself, or null when the map or the key is missing.
            return v;
        }

        public string GetValue(string valname)
        {
            if (values == null)
                return null;

            values.TryGetValue(valname, out var v);
            // Only the first value is returned; a key with an empty list yields null.
            if (v != null && v.Count > 0)
                return v[0];

            return null;
        }

        public void GetIds(HashSet<ulong> Ids)
        {
            // The caller supplies the set, which must not be null. Repeated ids collapse in it,
            // and the walk recurses through value table units and subFacts to any depth.
            Ids.Add(id);

            if (valueTable!=null)
            {
                foreach (var val in valueTable)
                {
                    val.GetIds(Ids);
                }
            }

            if (subFacts != null)
            {
                foreach (var sf in subFacts)
                {
                    sf.GetIds(Ids);
                }
            }
        }
    }
}
