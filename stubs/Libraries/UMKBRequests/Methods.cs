// Stand-in for the maker's UMKBRequests methods of its older API: the knowledge base answers in the process from knowledge.json.
using System.Collections.Generic;
using System.Linq;
using UMKBCoreAPI.Api;
using UMKBRequests.Models.API.MainMethods;
using UMKBRequests.Models.API.Semantic;
using UMKBRequests.Models.Protocols.Tables;

namespace UMKBRequests.Models.API.Semantic
{
    public class GetConcepts
    {
        /// <summary>
        /// The concepts of the libs found for each text, best first, as SearchConceptList finds them.
        /// </summary>
        public ResultConcepts Get(RequestConcepts request)
        {
            var store = KnowledgeStore.Shared;
            var alert = new Alert();
            alert.Ok();
            lock (store)
                return new ResultConcepts
                {
                    alert = alert,
                    Concepts = (request.texts ?? new List<string>()).Select(t => store.Search(t, request.libs)
                        .Select(x => new ConceptRow { id = x.C.Id, name = x.C.Name }).ToList()).ToList()
                };
        }
    }
}

namespace UMKBRequests.Models.API.MainMethods
{
    public static class GetBelWhere
    {
        /// <summary>
        /// The rows of the lib (its concepts, or the edges kept in it) whose fields are each in
        /// their filter set.
        /// </summary>
        public static ResponseGetBelWhere Get(RequestGetBelWhere request)
        {
            var store = KnowledgeStore.Shared;
            var alert = new UMKBRequests.Alert();
            alert.Ok();
            lock (store)
                return new ResponseGetBelWhere
                {
                    Alert = alert,
                    Result = store.Rows(request.Lib)
                        .Where(row => (request.Filtrs ?? new Dictionary<string, HashSet<string>>()).All(f => row.TryGetValue(f.Key, out var v) && f.Value.Contains(v)))
                        .Select(row => new fieldsBel { id = uint.Parse(row["id"]), code = row.GetValueOrDefault("code"), id_a = row.GetValueOrDefault("id_a"), id_b = row.GetValueOrDefault("id_b") })
                        .ToList()
                };
        }
    }
}
