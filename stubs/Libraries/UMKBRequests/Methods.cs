// Stand-in for the maker's UMKBRequests methods of its older API: the knowledge base answers in the process.
using System;
using UMKBRequests.Models.API.MainMethods;
using UMKBRequests.Models.API.Semantic;

namespace UMKBRequests
{
    internal static class Missing
    {
        public static NotImplementedException KnowledgeBase() => new NotImplementedException("knowledge-base stand-in");
    }
}

namespace UMKBRequests.Models.API.Semantic
{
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
