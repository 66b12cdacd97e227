// Stand-in for the maker's ECPLib patient models: only the members ValteVik calls.
using System.Collections.Generic;
using ECPLib.Checkup.Models;
using ECPLib.Common.Drugs.Models;
using ECPLib.Common.General.Models;
using MongoDB.Bson.Serialization.Attributes;

namespace ECPLib.Common.Patient.Models
{
    [BsonIgnoreExtraElements]
    public class Patient
    {
        public string id { get; set; }
        public string keyid { get; set; }
        public string miscode { get; set; }
        public string misid { get; set; }
        public string name { get; set; }
        public string fio { get; set; }
        public string firstname { get; set; }
        public string lastname { get; set; }
        public string patronymic { get; set; }
        public long? birthdate { get; set; }
        public string sex { get; set; }
        public string email { get; set; }
        public string phone { get; set; }
        public string snils { get; set; }
        public string passport { get; set; }
        public string policy_num { get; set; }
        public string policy_serial { get; set; }
        public string main_address { get; set; }
        public Dictionary<string, string> addresses { get; set; }
        public Dictionary<string, string> medcard_num { get; set; }
        public Dictionary<string, List<string>> categories { get; set; }
        public double? growth { get; set; }
        public double? weight { get; set; }
        public bool pregnancy { get; set; }
        public int? trimester { get; set; }
        public int? gestation { get; set; }
        public bool lactation { get; set; }
        public bool alcohol { get; set; }
        public bool driving { get; set; }
        public List<Concept> disease { get; set; }
        public List<Concept> co_disease { get; set; }
        public List<Concept> allergy { get; set; }
        public List<string> labparams { get; set; }
        public List<Mutation> mutations { get; set; }
        public bool genpassport_exist { get; set; }
        public Dictionary<string, HashSet<string>> actualproto { get; set; }
    }

    // A stored check record; its id is the document's _id.
    [BsonIgnoreExtraElements]
    public class CheckLog
    {
        [BsonId] public string id { get; set; }
        public string misid { get; set; }
        public string userid { get; set; }
        public string patientid { get; set; }
        public long date { get; set; }
        public string doctor_id { get; set; }
        public string doctor_code { get; set; }
        public string clinic_id { get; set; }
        public string clinic_code { get; set; }
        public string dep_code { get; set; }
        public Patient patient { get; set; }
        public List<Drug> drugs { get; set; }
        public List<Drug> liquids { get; set; }
        public List<Warning> warnings { get; set; }
        public Dictionary<string, string> names { get; set; }
        public Dictionary<string, List<string>> description { get; set; }
        public Dictionary<string, string> hinttype { get; set; }
        public Dictionary<string, List<string>> literature { get; set; }
        public Dictionary<string, string> urls { get; set; }
        public Dictionary<string, List<string>> outcome { get; set; }
        public bool repeal { get; set; }
    }

    [BsonNoId]
    public class Mutation
    {
        public string id { get; set; }
        public string code { get; set; }
        public string gene { get; set; }
        public string idgene { get; set; }
        public string reference { get; set; }
        public string allele1 { get; set; }
        public string allele2 { get; set; }
        public HashSet<string> alleles { get; set; }
        public bool? newentry { get; set; }
    }

    public class DoctorModel
    {
        public string id { get; set; }
        public string fio { get; set; }
        public string fname { get; set; }
        public string lname { get; set; }
        public string patronymic { get; set; }
        public string sex { get; set; }
        public string snils { get; set; }
        public IEnumerable<string> diploms { get; set; }
        public IEnumerable<string> licenses { get; set; }
        public IEnumerable<string> emails { get; set; }
        public IEnumerable<string> phone { get; set; }
    }
}
