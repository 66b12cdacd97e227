// Stand-in for the maker's UMKBRequests methods of its older API: the knowledge base answers in the process.
using System;
using UMKBRequests.Models.API.Codes;
using UMKBRequests.Models.API.MainMethods;
using UMKBRequests.Models.API.Semantic;
using UMKBRequests.RequestContainer;

namespace UMKBRequests
{
    public static class GetNameListDB
    {
        public static ResultNameListDB Get(CodesArgs args) => throw Missing.KnowledgeBase();
    }

    public class getIdByCode
    {
        public ResultIdByCode Get(FromCodesArgs args) => throw Missing.KnowledgeBase();
    }

    internal static class Missing
    {
        public static NotImplementedException KnowledgeBase() => new NotImplementedException("knowledge-base stand-in");
    }
}

namespace UMKBRequests.Models.API.Semantic
{
    public class AuthGetUsertId
    {
        public ResultAuth Get(RequestAuth request) => throw Missing.KnowledgeBase();
    }

    public class GetSemanticNewBigId
    {
        public ResultSemanticNewBigId Get(RequestSemantic request, bool cache) => throw Missing.KnowledgeBase();
    }

    public class GetConcepts
    {
        public ResultConcepts Get(RequestConcepts request) => throw Missing.KnowledgeBase();
    }
}

namespace UMKBRequests.Models.API.MainMethods
{
    public static class GetBelWhere
    {
        public static ResponseGetBelWhere Get(RequestGetBelWhere request) => throw Missing.KnowledgeBase();
    }
}
