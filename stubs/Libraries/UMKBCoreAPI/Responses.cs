// Stand-in for the maker's UMKBCoreAPI answer models: the fields ValteVik reads.
using System.Collections.Generic;
using UMKBCoreAPI.Models.Api.Responses.Shared;
using UMKBCoreAPI.Models.Databases.Umkb;

namespace UMKBCoreAPI.Models.Api.Responses
{
    public class ResponseBase
    {
        public Alert Alert { get; set; }
    }

    public class ResponseCheckRights : ResponseBase
    {
        public ulong UserId { get; set; }
    }
}

namespace UMKBCoreAPI.Models.Api.Responses.Shared
{
    public class ResultModeling
    {
        public List<LogReport> Logs { get; set; } = new List<LogReport>();
        public int TotalError { get; set; }
        public string Coment { get; set; }
    }

    /// <summary>
    /// The outcome of one modeling row: the id it got (or had) in its library.
    /// </summary>
    public class LogReport
    {
        public ushort Lib { get; set; }
        public uint Id { get; set; }
        public bool Result { get; set; }
        public string Coment { get; set; }
    }

    /// <summary>
    /// A graph edge between big ids (Lib * 10000000 + Id); Type 1 marks a name entry.
    /// </summary>
    public class PlexBigId
    {
        public uint IdA { get; set; }
        public uint IdB { get; set; }
        public int Type { get; set; }
    }
}

namespace UMKBCoreAPI.Models.Databases.Umkb
{
    /// <summary>
    /// A graph edge between ulong ids (Id * 10000 + Lib).
    /// </summary>
    public class Plex
    {
        public ulong IdA { get; set; }
        public ulong IdB { get; set; }
        public ushort LevelB { get; set; }
    }

    public class LightDataItemValue
    {
        public uint Id { get; set; }
        public uint Id1 { get; set; }
        public string Field { get; set; }
        public double? Value1 { get; set; }
    }

    public class LongIdItem
    {
        public ulong LongId { get; set; }
    }
}

namespace UMKBCoreAPI.Models.Api.Responses.Umkb
{
    public class ResponseModeling : ResponseBase
    {
        public ResultModeling Result { get; set; }
    }

    public class ResponseGetIdByCode : ResponseBase
    {
        public List<List<LongIdItem>> LongIds { get; set; }
    }

    public class ResponseGetSemantic : ResponseBase
    {
        public List<Plex> Graph { get; set; }
        public Dictionary<uint, string> Names { get; set; }
    }

    public class ResponseGetSemanticBigId : ResponseBase
    {
        public List<PlexBigId> Graph { get; set; }
        public Dictionary<uint, string> Names { get; set; }
    }

    /// <summary>
    /// Names and short names in the order of the requested ids.
    /// </summary>
    public class ResponseGetName : ResponseBase
    {
        public List<string> Names { get; set; }
        public List<string> NamesShort { get; set; }
    }

    public class ResponseGetNameDB : ResponseBase
    {
        public Dictionary<ulong, string> Result { get; set; }
    }

    public class ResponseGetValue : ResponseBase
    {
        public List<List<LightDataItemValue>> Result { get; set; }
    }
}

namespace UMKBCoreAPI.Models.Api.Responses.Anj
{
    public class SearchConcept
    {
        public uint Id { get; set; }
        public ushort Lib { get; set; }
        public ushort Idlevel { get; set; }
        public string Name { get; set; }
        public string NameSearch { get; set; }
        public double Chance { get; set; }
    }

    /// <summary>
    /// The concepts found for each text, in the order of the texts.
    /// </summary>
    public class ResponseSearchConceptList : ResponseBase
    {
        public List<List<SearchConcept>> Result { get; set; }
    }
}

namespace UMKBCoreAPI.Models.Api.Responses.Pars
{
    public class MeaningObject
    {
        public string Pattern { get; set; }
        public uint Id { get; set; }
        public string Name { get; set; }
        public int Level { get; set; }
        public string Val { get; set; }
    }

    public class MeaningObjects
    {
        public List<MeaningObject> MeaningObject { get; set; }
    }

    /// <summary>
    /// For each text, its readings keyed by the part of the text read.
    /// </summary>
    public class ResponseMeaningObjects : ResponseBase
    {
        public List<Dictionary<string, MeaningObjects>> Result { get; set; }
    }
}
