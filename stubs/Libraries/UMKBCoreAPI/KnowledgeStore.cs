// Stand-in for the knowledge base behind the maker's UMKBCoreAPI and UMKBRequests clients: the concepts and edges of knowledge.json, in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using UMKBCoreAPI.Assistance;
using UMKBCoreAPI.Models.Api.Requests.Shared;
using UMKBCoreAPI.Models.Api.Requests.Umkb;
using UMKBCoreAPI.Models.Api.Responses.Pars;
using UMKBCoreAPI.Models.Api.Responses.Shared;

namespace UMKBCoreAPI.Api
{
    /// <summary>
    /// A concept of a library; P is the parser pattern when it is not the one of its library.
    /// </summary>
    internal sealed class Concept
    {
        public ushort Lib { get; set; }
        public uint Id { get; set; }
        public ushort Level { get; set; }
        public string Name { get; set; }
        public string Short { get; set; }
        public string Code { get; set; }
        public string P { get; set; }
        public List<TableRow> Table { get; set; }

        public ulong Key => IdConverter.GetUlongId(Lib, Id);
        public uint BigId => Lib * KnowledgeStore.Base + Id;
    }

    internal sealed class TableRow
    {
        public string Field { get; set; }
        public uint Unit { get; set; }
        public double Value { get; set; }
    }

    /// <summary>
    /// An edge from A to B ("lib:id"), of a level, kept in a library.
    /// </summary>
    internal sealed class Edge
    {
        public string A { get; set; }
        public string B { get; set; }
        public ushort Level { get; set; }
        public ushort Lib { get; set; }
        [JsonIgnore] public uint Id { get; set; }
        [JsonIgnore] public Concept From { get; set; }
        [JsonIgnore] public Concept To { get; set; }
    }

    /// <summary>
    /// The shared base: one per process, as the service is one for all its clients. Callers lock it.
    /// </summary>
    internal sealed class KnowledgeStore
    {
        public const uint Base = 10000000;
        public static readonly KnowledgeStore Shared = Load();

        public List<Concept> Concepts { get; set; }
        public List<Edge> Edges { get; set; }
        private readonly Dictionary<ulong, Concept> byKey = new Dictionary<ulong, Concept>();

        private static readonly Dictionary<ushort, string> LibPatterns = new Dictionary<ushort, string>
        {
            { 52, "DrugName" }, { 62, "DrugName" }, { 69, "DrugForm" }, { 26, "MethodReception" }, { 56, "DoseUnit" }, { 80, "DurationReception" }
        };

        private static KnowledgeStore Load()
        {
            KnowledgeStore store;
            using (var reader = new StreamReader(typeof(KnowledgeStore).Assembly.GetManifestResourceStream("knowledge.json")))
            {
                store = JsonConvert.DeserializeObject<KnowledgeStore>(reader.ReadToEnd());
            }
            store.Concepts.ForEach(c => store.byKey.Add(c.Key, c));
            for (int i = 0; i < store.Edges.Count; i++)
                (store.Edges[i].Id, store.Edges[i].From, store.Edges[i].To) = ((uint)i + 1, store.Find(store.Edges[i].A), store.Find(store.Edges[i].B));
            return store;
        }

        public Concept Find(ulong key) => byKey.TryGetValue(key, out var c) ? c : null;

        public Concept Find(string lib, string id) => ushort.TryParse(lib, out var l) && uint.TryParse(id, out var i) ? Find(IdConverter.GetUlongId(l, i)) : null;

        private Concept Find(string libId) => Find(libId.Split(':')[0], libId.Split(':')[1]);

        public static ulong FromBigId(uint bigId) => IdConverter.GetUlongId((ushort)(bigId / Base), bigId % Base);

        public static bool In<T>(ICollection<T> set, T value) => set == null || set.Count == 0 || set.Contains(value);

        /// <summary>
        /// Walks Deep steps from the starts along edges of the request's levels, kept in (or ending
        /// in) its libraries, forth (Route 0), both ways (1) or back (2). Each step is reported from
        /// the node walked from to the node reached, when the reached level is selected and visible.
        /// </summary>
        public (List<Concept> Starts, List<(Concept From, Concept To)> Steps) Walk(RequestGetSemantic r, IEnumerable<ulong> starts)
        {
            var invisible = (r as RequestGetSemanticBigId)?.InvisibleLevelB;
            var found = starts.Select(Find).Where(c => c != null).Distinct().ToList();
            var seen = new HashSet<Concept>(found);
            var used = new HashSet<Edge>();
            var steps = new List<(Concept, Concept)>();
            var frontier = found;
            for (int d = 0; d < Math.Max(1, (int)r.Deep) && frontier.Count > 0; d++)
            {
                var next = new List<Concept>();
                foreach (var from in frontier)
                    foreach (var e in Edges.Where(e => e.From != null && e.To != null && !used.Contains(e) && In(r.Level, e.Level)
                        && (In(r.Lib, e.Lib) || r.Lib.Contains(e.From.Lib) || r.Lib.Contains(e.To.Lib))))
                    {
                        var to = r.Route != 2 && e.From == from ? e.To : r.Route != 0 && e.To == from ? e.From : null;
                        if (to == null)
                            continue;
                        used.Add(e);
                        if (In(r.SelectLevelB, to.Level) && (invisible == null || !invisible.Contains(to.Level)))
                            steps.Add((from, to));
                        if (seen.Add(to))
                            next.Add(to);
                    }
                frontier = next;
            }
            return (found, steps);
        }

        /// <summary>
        /// Concepts of the libraries whose name is the text (Chance 1) or holds it or is held in it
        /// (Chance the shorter length over the longer), case-insensitive, best first.
        /// </summary>
        public List<(Concept C, double Chance)> Search(string text, ICollection<ushort> libs)
        {
            var t = MatchName(text ?? string.Empty);
            return Concepts.Where(c => c.Name != null && In(libs, c.Lib))
                .Select(c => (c, Chance(MatchName(c.Name), t))).Where(x => x.Item2 > 0).OrderByDescending(x => x.Item2).ToList();
        }

        private static double Chance(string n, string t) =>
            n.Length == 0 || t.Length == 0 || !(n.Contains(t) || t.Contains(n)) ? 0 : (double)Math.Min(n.Length, t.Length) / Math.Max(n.Length, t.Length);

        private static string MatchName(string name) => Regex.Replace(name.Replace("{x}", " "), @"\s+", " ").Trim().ToLowerInvariant();

        /// <summary>
        /// Reads a text: names (or short names) of the libraries' concepts that have a parser
        /// pattern and numbers, as whole words, the longest first, in text order. A number before a
        /// unit is a Dose. Each drug name starts a reading, keyed by its part of the text.
        /// </summary>
        public Dictionary<string, MeaningObjects> Parse(string text, ICollection<ushort> libs)
        {
            text ??= string.Empty;
            var lower = text.ToLowerInvariant();
            var hits = new List<(int Pos, int Len, MeaningObject Mo)>();
            foreach (var c in Concepts.Where(c => In(libs, c.Lib) && Pattern(c) != null))
                foreach (var form in new[] { c.Name, c.Short }.Where(f => !string.IsNullOrEmpty(f)).Select(MatchName).Distinct())
                    for (int p = lower.IndexOf(form, StringComparison.Ordinal); p >= 0; p = lower.IndexOf(form, p + 1, StringComparison.Ordinal))
                        if (Bounded(lower, p, form.Length))
                            hits.Add((p, form.Length, new MeaningObject { Pattern = Pattern(c), Id = c.BigId, Name = c.Name, Val = c.Name }));
            foreach (Match m in Regex.Matches(lower, @"\d+(?:[.,]\d+)?"))
                if (Bounded(lower, m.Index, m.Length))
                    hits.Add((m.Index, m.Length, new MeaningObject { Pattern = "Number", Level = 1, Val = m.Value }));
            var kept = new List<(int Pos, int Len, MeaningObject Mo)>();
            foreach (var h in hits.OrderBy(h => h.Pos).ThenByDescending(h => h.Len))
                if (kept.Count == 0 || h.Pos >= kept[^1].Pos + kept[^1].Len)
                    kept.Add(h);
            for (int i = 0; i + 1 < kept.Count; i++)
                if (kept[i].Mo.Pattern == "Number" && kept[i + 1].Mo.Pattern == "DoseUnit")
                    kept[i].Mo.Pattern = "Dose";
            var starts = kept.Where(h => h.Mo.Pattern == "DrugName").Select(h => h.Pos).ToList();
            if (starts.Count == 0 || starts[0] > 0)
                starts.Insert(0, 0);
            var readings = new Dictionary<string, MeaningObjects>();
            for (int g = 0; g < starts.Count; g++)
            {
                int end = g + 1 < starts.Count ? starts[g + 1] : text.Length;
                var group = kept.Where(h => h.Pos >= starts[g] && h.Pos < end).Select(h => h.Mo).ToList();
                if (group.Count > 0)
                    readings.TryAdd(text[starts[g]..end].Trim(' ', ';', ',', '.', '\n', '\r'), new MeaningObjects { MeaningObject = group });
            }
            return readings;
        }

        private static string Pattern(Concept c) => c.P ?? LibPatterns.GetValueOrDefault(c.Lib);

        private static bool Bounded(string s, int p, int len) =>
            (p == 0 || !char.IsLetterOrDigit(s[p - 1])) && (p + len == s.Length || !char.IsLetterOrDigit(s[p + len]));

        /// <summary>
        /// Applies modeling rows in order: a row with ends links two concepts, a row without a field
        /// makes a concept (named in later rows by its CsvId), a "names" row of field "name" renames
        /// its master; other field rows only need their master. One log per row.
        /// </summary>
        public ResultModeling Model(List<FieldsUMKB> rows)
        {
            var result = new ResultModeling();
            var csv = new Dictionary<string, Concept>();
            Concept ByCsv(string id) => id != null && csv.TryGetValue(id, out var c) ? c : null;
            foreach (var row in rows ?? new List<FieldsUMKB>())
            {
                var log = new LogReport { Lib = row.Lib };
                if (row.LibA != null || row.LibB != null)
                {
                    var from = row.IdA != null ? Find(row.LibA, row.IdA) : ByCsv(row.CsvIdA);
                    var to = row.IdB != null ? Find(row.LibB, row.IdB) : ByCsv(row.CsvIdB);
                    if (from == null || to == null)
                        log.Coment = $"bel {row.CsvId}: end not found";
                    else
                        Edges.Add(new Edge { Lib = row.Lib, Level = ushort.Parse(row.Level), Id = log.Id = (uint)Edges.Count + 1, From = from, To = to });
                }
                else if (row.Field == null)
                {
                    var c = new Concept { Lib = row.Lib, Id = Concepts.Where(x => x.Lib == row.Lib).Select(x => x.Id).DefaultIfEmpty(0u).Max() + 1, Code = row.Code };
                    c.Level = ushort.TryParse(row.Level, out var level) ? level : (ushort)0;
                    Concepts.Add(c);
                    byKey.Add(c.Key, c);
                    if (row.CsvId != null)
                        csv[row.CsvId] = c;
                    log.Id = c.Id;
                }
                else
                {
                    var master = row.MasterId != null ? Find(row.Lib.ToString(), row.MasterId) : ByCsv(row.CsvMasterId);
                    if (master == null)
                        log.Coment = $"{row.Model} {row.Field}: object not found";
                    else
                        log.Id = master.Id;
                    if (master != null && row.Model == "names" && row.Field == "name")
                        master.Name = row.Text;
                }
                log.Result = log.Coment == null;
                result.Logs.Add(log);
            }
            result.TotalError = result.Logs.Count(x => !x.Result);
            result.Coment = string.Join("; ", result.Logs.Where(x => !x.Result).Select(x => x.Coment));
            return result;
        }

        /// <summary>
        /// The rows a library keeps: its concepts (id, code, name) and the edges kept in it.
        /// </summary>
        public IEnumerable<Dictionary<string, string>> Rows(ushort lib) =>
            Concepts.Where(c => c.Lib == lib).Select(c => new Dictionary<string, string> { ["id"] = c.Id.ToString(), ["code"] = c.Code, ["name"] = c.Name })
            .Concat(Edges.Where(e => e.Lib == lib && e.From != null && e.To != null).Select(e => new Dictionary<string, string>
            {
                ["id"] = e.Id.ToString(), ["lib_a"] = e.From.Lib.ToString(), ["id_a"] = e.From.Id.ToString(),
                ["lib_b"] = e.To.Lib.ToString(), ["id_b"] = e.To.Id.ToString(), ["level"] = e.Level.ToString()
            }));
    }
}
