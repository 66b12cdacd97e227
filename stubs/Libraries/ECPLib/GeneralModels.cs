// Stand-in for the maker's ECPLib general models: only the members ValteVik calls.
using MongoDB.Bson.Serialization.Attributes;

namespace ECPLib.Common.General.Models
{
    [BsonNoId]
    public class Concept
    {
        public string id { get; set; }
        public string key { get; set; }
        public string name { get; set; }
        public string namesearch { get; set; }
        public string type { get; set; }
        public uint level { get; set; }
        public string fpid { get; set; }
    }
}
