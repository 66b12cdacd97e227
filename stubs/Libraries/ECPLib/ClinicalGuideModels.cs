// Stand-in for the maker's ECPLib clinical-guideline models: only the members ValteVik calls.
using System.Collections.Generic;

namespace ECPLib.ClinicalGuide.Models
{
    public class AnswerChecker
    {
        public Dictionary<string, PersonalizationItem> checker { get; set; }
        public Dictionary<string, ClinRecNode> ClinRec { get; set; }
    }

    public class PersonalizationItem
    {
        public string type { get; set; }
        public string parent { get; set; }
        public double? value { get; set; }
        public ulong? unitid { get; set; }
        public int page { get; set; }
        public int sort { get; set; }
    }

    public class ClinRecNode
    {
        public string name { get; set; }
        public string parents { get; set; }
        public HashSet<string> childs { get; set; } = new HashSet<string>();
        public string type { get; set; }
        public string comment { get; set; }
        public double? efficiency { get; set; }
        public double? warning { get; set; }
        public double? trust { get; set; }
        public List<string> schedulepreset { get; set; }
        public List<string> intervalpreset { get; set; }
    }
}
