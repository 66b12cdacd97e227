// Stand-in for the maker's UMKBCoreAPI web client: the knowledge base answers in the process, billing refuses unless granted.
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using UMKBCoreAPI.Interfaces;
using UMKBCoreAPI.Models.Api.Requests;
using UMKBCoreAPI.Models.Api.Requests.Anj;
using UMKBCoreAPI.Models.Api.Requests.Pars;
using UMKBCoreAPI.Models.Api.Requests.Umkb;
using UMKBCoreAPI.Models.Api.Responses;
using UMKBCoreAPI.Models.Api.Responses.Anj;
using UMKBCoreAPI.Models.Api.Responses.Pars;
using UMKBCoreAPI.Models.Api.Responses.Umkb;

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

        private sealed class KnowledgeBase : IUmkb, IUmkbAsync, IAnj, IPars
        {
            private static NotImplementedException Missing() => new NotImplementedException("knowledge-base stand-in");

            ResponseModeling IUmkb.Modeling(RequestModeling request) => throw Missing();
            ResponseGetIdByCode IUmkb.GetIdByCode(RequestGetIdByCode request) => throw Missing();
            ResponseGetSemantic IUmkb.GetSemantic(RequestGetSemantic request) => throw Missing();
            ResponseGetSemanticBigId IUmkb.GetSemanticBigId(RequestGetSemanticBigId request) => throw Missing();
            ResponseGetName IUmkb.GetName(RequestKeyLibIds request) => throw Missing();
            ResponseGetNameDB IUmkb.GetNameDB(RequestKeyLibIds request) => throw Missing();
            ResponseGetValue IUmkb.GetValue(RequestKeyLibIds request) => throw Missing();
            Task<ResponseModeling> IUmkbAsync.Modeling(RequestModeling request) => throw Missing();
            Task<ResponseGetSemanticBigId> IUmkbAsync.GetSemanticBigId(RequestGetSemanticBigId request) => throw Missing();
            ResponseSearchConceptList IAnj.SearchConceptList(RequestSearchConceptList request) => throw Missing();
            ResponseMeaningObjects IPars.MeaningObjects(RequestMeaningObjects request) => throw Missing();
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
