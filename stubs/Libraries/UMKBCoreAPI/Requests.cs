// Stand-in for the maker's UMKBCoreAPI request models: the fields ValteVik fills.
using System.Collections.Generic;
using UMKBCoreAPI.Models.Api.Requests.Shared;
using UMKBCoreAPI.Models.Enums;
using UMKBCoreAPI.Models.Enums.Index;

namespace UMKBCoreAPI.Models.Api.Requests
{
    public class RequestModeling
    {
        public string Key { get; set; }
        public int Mode { get; set; }
        public bool Cache { get; set; }
        public uint User { get; set; }
        public string Action { get; set; }
        public List<FieldsUMKB> Modeling { get; set; } = new List<FieldsUMKB>();
    }

    public class RequestCheckRights
    {
        public string Key { get; set; }
        public string AuthKey { get; set; }
        public string Gateway { get; set; }
        public string Login { get; set; }
        public string Application { get; set; }
    }
}

namespace UMKBCoreAPI.Models.Api.Requests.Shared
{
    /// <summary>
    /// One row of a modeling request. A row not yet in the base is named by CsvId; other rows
    /// point at it by CsvMasterId, CsvIdA or CsvIdB, at rows in the base by MasterId, IdA or IdB.
    /// </summary>
    public class FieldsUMKB
    {
        public uint Id { get; set; }
        public string Action { get; set; }
        public string Model { get; set; }
        public int Mode { get; set; }
        public ushort Lib { get; set; }
        public string Level { get; set; }
        public string Code { get; set; }
        public string Field { get; set; }
        public string Value { get; set; }
        public string Lang { get; set; }
        public string Text { get; set; }
        public string CsvId { get; set; }
        public string MasterId { get; set; }
        public string CsvMasterId { get; set; }
        public string LibA { get; set; }
        public string IdA { get; set; }
        public string CsvIdA { get; set; }
        public string LibB { get; set; }
        public string IdB { get; set; }
        public string CsvIdB { get; set; }
    }
}

namespace UMKBCoreAPI.Models.Api.Requests.Umkb
{
    public class RequestGetIdByCode
    {
        public string Key { get; set; }
        public List<string> Codes { get; set; }
        public List<ushort> Libs { get; set; }
        public ResponseTypeID ResponseIDType { get; set; }
    }

    public class RequestKeyLibIds
    {
        public string Key { get; set; }
        public string Locale { get; set; }
        public bool IsForcedDefaultLocale { get; set; }
        public List<uint> BigIds { get; set; }
        public List<ulong> LongIds { get; set; }
        public ResponseTypeID ResponseTypeID { get; set; }
    }

    /// <summary>
    /// A walk of the graph from the LibId nodes along edges of the given levels, Deep steps long.
    /// </summary>
    public class RequestGetSemantic
    {
        public string Key { get; set; }
        public string Locale { get; set; }
        public bool IsForcedDefaultLocale { get; set; }
        public List<string> LibId { get; set; }
        public List<ushort> Lib { get; set; }
        public List<ushort> Level { get; set; }
        public HashSet<ushort> SelectLevelB { get; set; }
        public short Route { get; set; }
        public short Deep { get; set; }
        public byte Binarization { get; set; }
        public NextArm NextArm { get; set; }
    }

    public class RequestGetSemanticBigId : RequestGetSemantic
    {
        public List<ushort> Tool { get; set; }
        public HashSet<ushort> InvisibleLevelB { get; set; }
        public string Processing { get; set; }
        public string Text { get; set; }
    }
}

namespace UMKBCoreAPI.Models.Api.Requests.Anj
{
    public class RequestSearchConceptList
    {
        public string Key { get; set; }
        public string Locale { get; set; }
        public List<string> Texts { get; set; }
        public HashSet<ushort> Libs { get; set; }
        public int Deep { get; set; }
        public byte Greedy { get; set; }
        public byte Chain { get; set; }
        public byte Linguistics { get; set; }
    }
}

namespace UMKBCoreAPI.Models.Api.Requests.Pars
{
    public class RequestMeaningObjects
    {
        public string Key { get; set; }
        public int Method { get; set; }
        public List<string> Texts { get; set; }
        public List<ushort> Libs { get; set; }
    }
}
