// Stand-in for the maker's UMKBRequests models: permits and the requests and answers of its older API that Mutations calls.
using System.Collections.Generic;

namespace UMKBRequests.DataContainer.Billing
{
    public class Permit
    {
    }
}

namespace UMKBRequests.RequestContainer
{
    public class ResultAuth
    {
    }


}

namespace UMKBRequests.Models.Protocols.Tables
{


    public class ConceptRow
    {
        public uint id { get; set; }
        public string name { get; set; }
    }
}


namespace UMKBRequests.Models.API.Codes
{
    public class Permit
    {
        public string key { get; set; }
    }
}

namespace UMKBRequests.Models.API.Semantic
{



    public class RequestConcepts
    {
        public string key { get; set; }
        public List<string> texts { get; set; }
        public List<ushort> libs { get; set; }
        public int deep { get; set; }
        public int greedy { get; set; }
    }

    public class ResultConcepts
    {
        public Alert alert { get; set; }
        public List<List<Protocols.Tables.ConceptRow>> Concepts { get; set; }
    }
}

namespace UMKBRequests.Models.API.MainMethods
{
    public class RequestGetBelWhere
    {
        public string Key { get; set; }
        public ushort Lib { get; set; }
        public Dictionary<string, HashSet<string>> Filtrs { get; set; }
    }

    public class ResponseGetBelWhere
    {
        public Alert Alert { get; set; }
        public List<fieldsBel> Result { get; set; }
    }

    public class fieldsBel
    {
        public uint id { get; set; }
        public string code { get; set; }
        public string id_a { get; set; }
        public string id_b { get; set; }
    }
}
