// Stand-in for the maker's ECPLib check-up models: only the members ValteVik calls.
using System.Collections.Generic;
using MongoDB.Bson.Serialization.Attributes;

namespace ECPLib.Checkup.Models
{
    [BsonNoId]
    public class Warning
    {
        public string id { get; set; }
        public List<WarningSubject> subjects { get; set; }
    }

    public class WarningSubject
    {
        public string drugkey { get; set; }
        public string subjectid { get; set; }
    }
}
