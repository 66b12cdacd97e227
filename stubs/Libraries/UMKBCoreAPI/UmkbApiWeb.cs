// Stand-in for the maker's UMKBCoreAPI web client: the knowledge base answers in the process from knowledge.json, billing refuses unless granted.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UMKBCoreAPI.Interfaces;
using UMKBCoreAPI.Models.Api.Requests;
using UMKBCoreAPI.Models.Api.Requests.Anj;
using UMKBCoreAPI.Models.Api.Requests.Pars;
using UMKBCoreAPI.Models.Api.Requests.Umkb;
using UMKBCoreAPI.Models.Api.Responses;
using UMKBCoreAPI.Models.Api.Responses.Anj;
using UMKBCoreAPI.Models.Api.Responses.Pars;
using UMKBCoreAPI.Models.Api.Responses.Shared;
using UMKBCoreAPI.Models.Api.Responses.Umkb;
using UMKBCoreAPI.Models.Databases.Umkb;
using UMKBCoreAPI.Models.Enums;

namespace UMKBCoreAPI.Api
{
    public class UmkbApiWeb : IUmkbApiInterface
    {
        private readonly KnowledgeBase kb = new KnowledgeBase();

        /// <summary>
        /// url is the service's address; this stand-in answers in the process and does not read it.
        /// </summary>
        public UmkbApiWeb(string url)
        {
        }

        public IUmkb Umkb => kb;
        public IUmkbAsync UmkbAsync => kb;
        public IAnj Anj => kb;
        public IPars Pars => kb;
        public BillingRights Billing { get; } = new BillingRights();
        IBilling IUmkbApiInterface.Billing => Billing;

        /// <summary>
        /// Answers from the shared knowledge base. What the base lacks comes back as empty results
        /// with an OK alert.
        /// </summary>
        private sealed class KnowledgeBase : IUmkb, IUmkbAsync, IAnj, IPars
        {
            private static readonly KnowledgeStore Store = KnowledgeStore.Shared;

            private static Alert Ok()
            {
                var alert = new Alert();
                alert.Ok();
                return alert;
            }

            private static List<ulong> Ids(RequestKeyLibIds r) =>
                r.BigIds != null ? r.BigIds.Select(KnowledgeStore.FromBigId).ToList() : r.LongIds ?? new List<ulong>();

            public ResponseModeling Modeling(RequestModeling request)
            {
                lock (Store)
                {
                    var result = Store.Model(request.Modeling);
                    var alert = Ok();
                    if (result.TotalError > 0)
                        alert.BadRequest(result.Coment, false);
                    return new ResponseModeling { Alert = alert, Result = result };
                }
            }

            public ResponseGetIdByCode GetIdByCode(RequestGetIdByCode request)
            {
                lock (Store)
                    return new ResponseGetIdByCode
                    {
                        Alert = Ok(),
                        LongIds = (request.Codes ?? new List<string>()).Select(code => Store.Concepts
                            .Where(c => c.Code != null && c.Code == code && KnowledgeStore.In(request.Libs, c.Lib))
                            .Select(c => new LongIdItem { LongId = c.Key }).ToList()).ToList()
                    };
            }

            public ResponseGetSemantic GetSemantic(RequestGetSemantic request)
            {
                lock (Store)
                {
                    var (starts, steps) = Store.Walk(request, (request.LibId ?? new List<string>()).Select(s => ulong.TryParse(s, out var id) ? id : 0));
                    return new ResponseGetSemantic
                    {
                        Alert = Ok(),
                        Graph = steps.Select(s => new Plex { IdA = s.From.Key, IdB = s.To.Key, LevelB = s.To.Level }).ToList(),
                        Names = Names(starts, steps, c => (uint)c.Key)
                    };
                }
            }

            public ResponseGetSemanticBigId GetSemanticBigId(RequestGetSemanticBigId request)
            {
                lock (Store)
                {
                    var (starts, steps) = Store.Walk(request, (request.LibId ?? new List<string>()).Select(s => uint.TryParse(s, out var id) ? KnowledgeStore.FromBigId(id) : 0));
                    return new ResponseGetSemanticBigId
                    {
                        Alert = Ok(),
                        Graph = starts.Select(c => new PlexBigId { IdA = c.BigId, IdB = c.BigId, Type = (int)PlexBigIdTypes.Name })
                            .Concat(steps.Select(s => new PlexBigId { IdA = s.From.BigId, IdB = s.To.BigId })).ToList(),
                        Names = Names(starts, steps, c => c.BigId)
                    };
                }
            }

            private static Dictionary<uint, string> Names(List<Concept> starts, List<(Concept From, Concept To)> steps, Func<Concept, uint> id) =>
                starts.Concat(steps.Select(s => s.To)).Where(c => c.Name != null).GroupBy(id).ToDictionary(g => g.Key, g => g.First().Name);

            public ResponseGetName GetName(RequestKeyLibIds request)
            {
                lock (Store)
                {
                    var found = Ids(request).Select(Store.Find).ToList();
                    return new ResponseGetName { Alert = Ok(), Names = found.Select(c => c?.Name).ToList(), NamesShort = found.Select(c => c?.Short).ToList() };
                }
            }

            public ResponseGetNameDB GetNameDB(RequestKeyLibIds request)
            {
                lock (Store)
                    return new ResponseGetNameDB
                    {
                        Alert = Ok(),
                        Result = Ids(request).Distinct().Select(id => (id, c: Store.Find(id))).Where(x => x.c?.Name != null).ToDictionary(x => x.id, x => x.c.Name)
                    };
            }

            public ResponseGetValue GetValue(RequestKeyLibIds request)
            {
                lock (Store)
                    return new ResponseGetValue
                    {
                        Alert = Ok(),
                        Result = Ids(request).Select(Store.Find).Select(c => (c?.Table ?? new List<TableRow>())
                            .Select(t => new LightDataItemValue { Id = c.BigId, Id1 = t.Unit, Field = t.Field, Value1 = t.Value }).ToList()).ToList()
                    };
            }

            Task<ResponseModeling> IUmkbAsync.Modeling(RequestModeling request) => Task.FromResult(Modeling(request));

            Task<ResponseGetSemanticBigId> IUmkbAsync.GetSemanticBigId(RequestGetSemanticBigId request) => Task.FromResult(GetSemanticBigId(request));

            public ResponseSearchConceptList SearchConceptList(RequestSearchConceptList request)
            {
                lock (Store)
                    return new ResponseSearchConceptList
                    {
                        Alert = Ok(),
                        Result = (request.Texts ?? new List<string>()).Select(t => Store.Search(t, request.Libs).Select(x => new SearchConcept
                        {
                            Id = x.C.Id, Lib = x.C.Lib, Idlevel = x.C.Level, Name = x.C.Name, NameSearch = x.C.Name, Chance = x.Chance
                        }).ToList()).ToList()
                    };
            }

            public ResponseMeaningObjects MeaningObjects(RequestMeaningObjects request)
            {
                lock (Store)
                    return new ResponseMeaningObjects { Alert = Ok(), Result = (request.Texts ?? new List<string>()).Select(t => Store.Parse(t, request.Libs)).ToList() };
            }
        }
    }

    /// <summary>
    /// Rights of users: a key (or auth key) has rights only once Grant gave it to a user.
    /// </summary>
    public class BillingRights : IBilling
    {
        private readonly ConcurrentDictionary<string, ulong> users = new ConcurrentDictionary<string, ulong>();

        public void Grant(string key, ulong userId) => users[key] = userId;

        public ResponseCheckRights CheckRightsUserId(RequestCheckRights request)
        {
            if ((request.Key != null && users.TryGetValue(request.Key, out var userId))
                || (request.AuthKey != null && users.TryGetValue(request.AuthKey, out userId)))
                return new ResponseCheckRights { Alert = new Alert { Code = "200", Level = "success" }, UserId = userId };
            return new ResponseCheckRights { Alert = new Alert { Code = "403", Level = "error", Message = "No rights" } };
        }
    }
}
