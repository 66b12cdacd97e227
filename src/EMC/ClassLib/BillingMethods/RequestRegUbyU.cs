/*
 * Two property-only classes describe a registration request, with identity, contact and name
 * fields plus a set of parent credentials and a role code, and its response, which carries only a
 * list of alerts.
 */
using UMKBNeedStuff;
using System.Collections.Generic;

namespace ValteVik.EMC.ClassLib.BillingMethods
{
    public class RequestRegUbyU
    {
        public string key { get; set; }
        public string service { get; set; }
        public string email { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string middleName { get; set; }
        public string parentKey { get; set; }
        public string parentAuthkey { get; set; }
        public string parentService { get; set; }
        public string roleCode { get; set; }
    }
    public class ResponseRegUbyU
    {
        public List<UMKBNeedStuff.Alert> alerts { get; set; }
    }
}
