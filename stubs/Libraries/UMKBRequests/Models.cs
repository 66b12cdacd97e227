// Stand-in for the maker's UMKBRequests models: permits and the requests and answers of its older API.
using System.Collections.Generic;

namespace UMKBRequests
{
    public enum NextArm { Right = 1 }
}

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
        public Models.API.Semantic.Alert alert { get; set; }
        public ulong? userid { get; set; }
    }

    public class ResultIdByCode
    {
        public List<List<Models.Protocols.Tables.LongIdRow>> LongIDs { get; set; }
    }

    public class ResultNameListDB
    {
        public Dictionary<ulong, string> result { get; set; }
    }
}

namespace UMKBRequests.Models.Protocols.Tables
{
    public class LongIdRow
    {
        public ulong LongId { get; set; }
    }

    public class PlexRow
    {
        public ulong ida { get; set; }
        public ulong idb { get; set; }
        public ushort levelb { get; set; }
    }

    public class ConceptRow
    {
        public uint id { get; set; }
        public string name { get; set; }
    }
}

namespace UMKBRequests.Models.API.Codes
{
    public enum EnumResponseIdType { bigint = 2 }

    public class Permit
    {
        public string key { get; set; }
    }

    public class CodesArgs
    {
        public Permit permit { get; set; }
        public string locale { get; set; }
        public bool isForcedDefaultLocale { get; set; }
        public List<string> longids { get; set; }
    }

    public class FromCodesArgs
    {
        public Permit permit { get; set; }
        public List<string> codes { get; set; }
        public List<ushort> libs { get; set; }
        public EnumResponseIdType responseIDType { get; set; }
    }
}

namespace UMKBRequests.Models.API.Semantic
{
    public class RequestAuth
    {
        public string key { get; set; }
        public string authkey { get; set; }
        public string gateway { get; set; }
        public string login { get; set; }
        public string application { get; set; }
    }

    public class RequestSemantic
    {
        public string key { get; set; }
        public string locale { get; set; }
        public bool isForcedDefaultLocale { get; set; }
        public List<string> libid { get; set; }
        public List<ushort> lib { get; set; }
        public List<ushort> level { get; set; }
        public HashSet<ushort> SelectLevelb { get; set; }
        public int route { get; set; }
        public int deep { get; set; }
        public int binarization { get; set; }
        public NextArm NextArm { get; set; }
    }

    public class ResultSemanticNewBigId
    {
        public Alert alerts { get; set; }
        public List<Protocols.Tables.PlexRow> graph { get; set; }
        public Dictionary<uint, string> names { get; set; }
    }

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
