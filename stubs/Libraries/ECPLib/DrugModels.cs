// Stand-in for the maker's ECPLib drug models: only the members ValteVik calls.
using System.Collections.Generic;
using MongoDB.Bson.Serialization.Attributes;

namespace ECPLib.Common.Drugs.Models
{
    [BsonNoId]
    public class Drug
    {
        public string id { get; set; }
        public string key { get; set; }
        public string name { get; set; }
        public string namesearch { get; set; }
        public string type { get; set; }
        public uint level { get; set; }
        public string fpid { get; set; }
        public string mnnid { get; set; }
        public string mnnname { get; set; }
        public string freq { get; set; }
        public string freq_id { get; set; }
        public string duration { get; set; }
        public string duration_id { get; set; }
        public string specials { get; set; }
        public FDosage dosage { get; set; }
        public Schedule schedule { get; set; }
        public Calc calc { get; set; }
        public string proto { get; set; }
        public string proto_date { get; set; }
        public string proto_key { get; set; }
        public bool liquid { get; set; }
        public int? group { get; set; }
        public bool repeal { get; set; }
        public bool phantom { get; set; }
        public string doctor_code { get; set; }
        public string clinic_code { get; set; }
        public string dep_code { get; set; }
        public long date { get; set; }
    }

    public class FDosage
    {
        public string form { get; set; }
        public string method { get; set; }
        public List<Dosage> dosage { get; set; }
        public List<double> value { get; set; }
        public Pack pack { get; set; }
    }

    public class Dosage
    {
        public double? value_1 { get; set; }
        public string id_1 { get; set; }
    }

    [BsonNoId]
    public class Pack
    {
        public string id { get; set; }
    }

    public class Schedule
    {
        public long? dateStart { get; set; }
        public long? dateFinish { get; set; }
        public string finishAlternate { get; set; }
        public List<Interval> interval { get; set; }
    }

    public class Interval
    {
        public string type { get; set; }
        public string timesx { get; set; }
        public int x { get; set; }
    }

    public class Calc
    {
        public List<double> dosage { get; set; }
        public string dosageUnit { get; set; }
        public string dosageBaseUnit { get; set; }
        public double? count { get; set; }
        public string countUnit { get; set; }
        public string countBaseUnit { get; set; }
    }
}
