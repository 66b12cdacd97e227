// Stand-in for the EMC service (EMCConsts Host and HostDev) and the user-info service (ConstsBilly.getUserInfoByEmail): JSON over HTTP POST, kept in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using MongoDB.Bson;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValteVik.Stubs.Servers
{
    /// <summary>
    /// Serves on 127.0.0.1 only. Paths under "dev/" use a store of their own. Each protocol and
    /// patient remembers the permit it came with; that permit is its user for emc/user/objects.
    /// </summary>
    public sealed class EmcServiceStandIn : IDisposable
    {
        sealed class Area
        {
            public readonly List<(JObject Doc, JToken Permit)> Patients = new(), Protocols = new();
            public readonly Dictionary<string, uint> Users = new();
            public uint Next;
        }

        sealed class BadRequest : Exception
        {
            public BadRequest(string message) : base(message) { }
        }

        static readonly JsonSerializerSettings Settings = new() { DateParseHandling = DateParseHandling.None };
        readonly HttpListener listener = new();
        readonly Area main = new(), dev = new();
        readonly Dictionary<string, (string Alert, Func<Area, JObject, JObject> Handle)> routes;

        public string BaseAddress { get; }

        EmcServiceStandIn(int port)
        {
            BaseAddress = $"http://localhost:{port}/";
            routes = new(StringComparer.OrdinalIgnoreCase)
            {
                ["emc/patients/add"] = ("alerts", AddPatients),
                ["emc/patients/get"] = ("alert", GetPatients),
                ["emc/docs/add"] = ("alert", AddDocs),
                ["emc/docs/addumkb"] = ("alerts", AddUmkb),
                ["emc/docs/get"] = ("alert", GetDocs),
                ["emc/docs/getbyfield"] = ("alert", GetByField),
                ["emc/docs/getbydatespan"] = ("alert", GetBySpan),
                ["emc/user/objects"] = ("alerts", UserObjects),
                ["api/user/getUserInfoByEmail"] = ("alert", UserByEmail),
            };
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Prefixes.Add(BaseAddress);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static EmcServiceStandIn Start(int port) => new(port);

        /// <summary>
        /// Makes an e-mail known to the user-info service.
        /// </summary>
        public void AddUser(string email, uint userId, bool isDev = false)
        {
            var area = isDev ? dev : main;
            lock (area) area.Users[email.ToLowerInvariant()] = userId;
        }

        public void Dispose() => listener.Close();

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        void Answer(HttpListenerContext context)
        {
            using (var response = context.Response)
            {
                string path = context.Request.Url.AbsolutePath.Trim('/');
                var area = main;
                if (path.StartsWith("dev/", StringComparison.OrdinalIgnoreCase))
                {
                    area = dev;
                    path = path.Substring(4);
                }
                if (!routes.TryGetValue(path, out var route) || context.Request.HttpMethod != "POST")
                {
                    response.StatusCode = route.Handle == null ? 404 : 405;
                    return;
                }
                string text;
                try
                {
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    var request = JsonConvert.DeserializeObject<JToken>(body, Settings) as JObject ?? throw new BadRequest("the body is not a JSON object");
                    lock (area) text = route.Handle(area, request).ToString(Formatting.None);
                }
                catch (Exception e)
                {
                    bool bad = e is BadRequest || e is JsonException;
                    response.StatusCode = bad ? 200 : 500;
                    text = new JObject { [route.Alert] = Alert(bad ? "400" : "500", "error", e.Message) }.ToString(Formatting.None);
                }
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                response.ContentType = "application/json; charset=utf-8";
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
        }

        JObject AddPatients(Area area, JObject request)
        {
            var logs = new JArray();
            var ids = new List<string>();
            foreach (var p in List(request, "pats"))
            {
                uint n = ++area.Next;
                string id = (n * 10000UL + 119).ToString();
                area.Patients.Add((new JObject
                {
                    ["id"] = id,
                    ["name"] = Has(p["name"]) ? p["name"] : p["fio"],
                    ["fio"] = p["fio"],
                    ["email"] = p["email"],
                    ["snils"] = p["snils"],
                    ["birthdate"] = p["bdate"],
                }, Permit(request)));
                logs.Add(new JObject { ["Lib"] = 119, ["Id"] = n });
                ids.Add(id);
            }
            return new JObject { ["alerts"] = Ok(string.Join(",", ids)), ["mstat"] = new JObject { ["Logs"] = logs } };
        }

        JObject GetPatients(Area area, JObject request)
        {
            var q = request["currentPat"] as JObject ?? throw new BadRequest("currentPat is required");
            var found = area.Patients.Select(s => s.Doc).Where(p =>
                new[] { "id", "birthdate", "fio", "snils" }.All(f => !Has(q[f]) || Text(p[f]) == Text(q[f]))
                && (!Has(q["email"]) || string.Equals(Text(p["email"]), Text(q["email"]), StringComparison.OrdinalIgnoreCase))).ToList();
            return new JObject { ["alert"] = Ok($"found {found.Count}"), ["patients"] = Copy(found) };
        }

        JObject AddDocs(Area area, JObject request)
        {
            var perDoc = new JArray();
            int count = 0;
            foreach (var d in List(request, "docs"))
            {
                var ids = (d["protocols"] as JArray ?? new JArray()).OfType<JObject>()
                    .Select(p => Store(area, p, d["patient"], Permit(request))).ToList();
                count += ids.Count;
                perDoc.Add(Ok(string.Join(",", ids)));
            }
            return new JObject { ["alert"] = Ok($"added {count}"), ["alerts"] = perDoc };
        }

        JObject AddUmkb(Area area, JObject request)
        {
            var ids = List(request, "protocols").Select(p => Store(area, p, request["patient"], Permit(request))).ToList();
            return new JObject { ["alerts"] = Ok(string.Join(",", ids)) };
        }

        JObject GetDocs(Area area, JObject request)
        {
            var docs = new JArray();
            var fields = new JObject();
            foreach (var d in List(request, "docs"))
            {
                string patient = Text(d["id"]);
                var ids = Texts(d["protocols"]);
                var types = Texts(d["protoType"]);
                docs.Add(Copy(area.Protocols.Select(s => s.Doc).Where(p => (patient == null || Text(p["patient"]) == patient)
                    && (ids.Count == 0 || ids.Contains(Text(p["_id"]))) && (types.Count == 0 || types.Contains(Text(p["id"]))))));
                var pat = area.Patients.Select(s => s.Doc).FirstOrDefault(p => patient != null && Text(p["id"]) == patient);
                if (pat != null)
                    fields[patient] = new JArray(pat.Properties().Where(f => Has(f.Value)).Select(f =>
                        new JObject { ["field"] = f.Name, ["value"] = Text(f.Value), ["type"] = f.Value.Type.ToString().ToLowerInvariant() }));
            }
            return new JObject { ["docs"] = docs, ["patientfields"] = fields, ["alert"] = Ok($"found {docs.Sum(l => l.Count())}") };
        }

        JObject GetByField(Area area, JObject request)
        {
            string patient = Text(request["patient"]);
            return Docs(area.Protocols.Select(s => s.Doc).Where(p => Text(p["patient"]) == patient && FieldIs(p, request)));
        }

        JObject GetBySpan(Area area, JObject request)
        {
            DateTime from = Date(request["startDate"]), to = Date(request["endDate"]);
            return Docs(area.Protocols.Select(s => s.Doc).Where(p => FieldIs(p, request) && Has(p["time"]) && Date(p["time"]) >= from && Date(p["time"]) <= to));
        }

        JObject UserObjects(Area area, JObject request)
        {
            var permit = Permit(request);
            int deep = Has(request["deep"]) ? (int)request["deep"] : 1;
            var types = Texts(request["typefilter"]);
            var objects = new Dictionary<string, JObject>();
            var names = new JObject();
            var mine = area.Patients.Where(s => JToken.DeepEquals(s.Permit, permit)).Select(s => (s.Doc, Type: "patient", Name: s.Doc["name"]))
                .Concat(area.Protocols.Where(s => JToken.DeepEquals(s.Permit, permit)).Select(s => (s.Doc, Type: "protocol", Name: s.Doc["header"])));
            foreach (var (doc, type, name) in mine)
            {
                if (types.Count > 0 && !types.Contains(type))
                    continue;
                string idlib = IdLib(doc["id"]);
                if (Has(name) && names[idlib] == null)
                    names[idlib] = Text(name);
                if (objects.ContainsKey(idlib))
                    continue;
                var o = new JObject { ["idlib"] = idlib, ["type"] = type };
                if (deep >= 2 && doc["subjects"] is JArray subjects)
                    o["idlibs"] = new JArray(subjects.OfType<JObject>().Select(x => new JObject { ["idlib"] = IdLib(x["id"]), ["type"] = "subject", ["level"] = Text(x["level"]) }));
                objects[idlib] = o;
            }
            return new JObject { ["alerts"] = Ok($"found {objects.Count}"), ["names"] = names, ["userobjs"] = new JArray(objects.Values) };
        }

        JObject UserByEmail(Area area, JObject request)
        {
            string email = Text(request["email"])?.ToLowerInvariant();
            if (email == null || !area.Users.TryGetValue(email, out uint id))
                return new JObject { ["alert"] = Alert("404", "error", "no user with this e-mail") };
            return new JObject { ["alert"] = Ok("user found"), ["userInfo"] = new JObject { ["user_id"] = id, ["email"] = email } };
        }

        static string Store(Area area, JObject protocol, JToken patient, JToken permit)
        {
            var p = (JObject)protocol.DeepClone();
            if (string.IsNullOrEmpty(Text(p["_id"])))
                p["_id"] = ObjectId.GenerateNewId().ToString();
            if (Text(p["patient"]) is null or "0")
                p["patient"] = patient;
            string id = Text(p["_id"]);
            area.Protocols.RemoveAll(s => Text(s.Doc["_id"]) == id);
            area.Protocols.Add((p, permit));
            return id;
        }

        static bool FieldIs(JObject protocol, JObject request)
        {
            string name = Text(request["filter"]), value = Text(request["fvalue"]);
            return string.IsNullOrEmpty(name) || Text(protocol[name]) == value || Texts((protocol["values"] as JObject)?[name]).Contains(value);
        }

        static JObject Docs(IEnumerable<JObject> found)
        {
            var docs = Copy(found);
            return new JObject { ["docs"] = docs, ["alert"] = Ok($"found {docs.Count}") };
        }

        static IEnumerable<JObject> List(JObject request, string name) =>
            (request[name] as JArray ?? throw new BadRequest(name + " is required")).OfType<JObject>();

        static JArray Copy(IEnumerable<JObject> docs) => new(docs.Select(d => d.DeepClone()));

        static JToken Permit(JObject request) => request["permit"] ?? JValue.CreateNull();

        static bool Has(JToken t) => t != null && t.Type != JTokenType.Null;

        static string Text(JToken t) => t is JValue v && v.Value != null ? Convert.ToString(v.Value, CultureInfo.InvariantCulture) : null;

        static List<string> Texts(JToken t) => t is JArray a ? a.Select(Text).ToList() : new List<string>();

        static DateTime Date(JToken t) =>
            DateTime.TryParse(Text(t), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d : throw new BadRequest("not a date: " + t);

        /// <summary>
        /// "aaaa_bbbbbbbb": the library (last four decimal digits of the id, 0 when none) and the id in it.
        /// </summary>
        static string IdLib(JToken t)
        {
            ulong.TryParse(Text(t), out ulong c);
            ulong lib = c % 10000;
            return (lib == 0 ? "0" : lib.ToString("D4")) + "_" + (c / 10000).ToString("D8");
        }

        static JObject Alert(string code, string level, string message) => new() { ["message"] = message, ["code"] = code, ["level"] = level };

        static JObject Ok(string message) => Alert("200", "success", message);
    }
}
