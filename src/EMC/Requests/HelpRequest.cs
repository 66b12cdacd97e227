/*
 * Declares plain request types. Most top-level Request and Req classes pair a Permit with a
 * payload such as documents, protocols, rename entries, document links or patient records. Smaller
 * classes describe the items inside those lists. The types hold data only, and their default
 * values are the only rules they keep.
 */
using ECPLib.Common.Patient.Models;
using System;
using System.Collections.Generic;
using UMKBRequests.DataContainer.Billing;

namespace ValteVik.EMC.Requests
{
    /// <summary>
    /// Groups per-document protocol lists: each EMCReqCommon names a document id together with
    /// protocol and protocol type strings.
    /// </summary>
    public class ReqProtoCommon
    {
        public Permit permit { get; set; }
        public List<EMCReqCommon> docs { get; set; }
    }
    public class EMCReqCommon
    {
        public string id { get; set; }
        public List<string> protocols {get;set;}
        public List<string> protoType { get; set; }
    }


    /// <summary>
    /// Pairs one patient id with a filter name and value given as strings.
    /// </summary>
    public class ReqProtoByFilter
    {
        public Permit permit { get; set; }
        public ulong patient { get; set; }
        public string filter { get; set; }
        public string fvalue { get; set; }
    }
    /// <summary>
    /// Uses the same filter pair as ReqProtoByFilter, but is bounded by startDate and endDate
    /// instead of a patient.
    /// </summary>
    public class ReqProtoByDateSpan
    {
        public Permit permit { get; set; }
        public string filter { get; set; }
        public string fvalue { get; set; }
        public DateTime startDate { get; set; }
        public DateTime endDate { get; set; }
    }
    public class ProtoMFilter
    {
        public string fname { get; set; }
        public string fvalue { get; set; }
    }

    /// <summary>
    /// Batch form of ReqRenameObj: a list of renames that share one MKey.
    /// </summary>
    public class ReqRenameObjs
    {
        public Permit permit { get; set; }
        public List<RenameObj> renameObjs { get; set; }
        public string MKey { get; set; }
    }
    public class ReqRenameObj
    {
        public Permit permit { get; set; }
        public RenameObj renameObj { get; set; }
        /// <summary>
        /// Ключ модели. На данный момент [emc-instances, emc-facts, all]
        /// </summary>
        public string MKey { get; set; }
    }
    public class RenameObj
    {
        public ulong idlib { get; set; }
        public string NewName { get; set; }
        public Dictionary<string, Dictionary<string,string>> satellites { get; set; }
    }
    public class RequestAddEmcdocs
    {
        public Permit permit { get; set; }
        public List<EMCDocumentM> docs { get; set; }
    }
    public class RequestAddEmcProtocols
    {
        public Permit permit { get; set; }
        public List<EMCProtoM> protocols { get; set; }
        /// <summary>
        /// An object created without setting them keeps checkChild true and CheckParent false.
        /// </summary>
        public bool checkChild { get; set; } = true;

        public bool CheckParent { get; set; } = false;
    }
    public class RequestAddEmcdocsM
    {
        public Permit permit { get; set; }
        public List<EMCDocumentM> docs { get; set; }
    }
    public class RequestConnectDP
    {
        public Permit permit { get; set; }
        /// <summary>
        /// Each pair links one master document to one slave document by their database ids.
        /// </summary>
        public List<BiLongID> longpairs { get; set; }
    }
    public class BiLongID
    {
        /// <summary>
        /// ИД основного документа в базе
        /// </summary>
        public ulong masterid { get; set; }
        /// <summary>
        /// ИД подчинённого документа в базе
        /// </summary>
        public ulong slaveid { get; set; }
    }
    public class RequestCrObj
    {
        /// <summary>
        /// permit starts as a new Permit here, while in the other request classes it starts null.
        /// </summary>
        public Permit permit { get; set; } = new Permit();
        public List<CrObj> pats { get; set; }
    }
    public class CrObj
    {
        public string userid { get; set; }
        public string username { get; set; }
        public string clinic { get; set; }
        public string clinicsCode { get; set; }
        public string clinicsName { get; set; }
        public string creator { get; set; }
        public string creatorsCode { get; set; }
        public string creatorsName { get; set; }
        public string Type { get; set; }
        public List<string> links { get; set; }
        public string passport { get; set; }
        public string name { get; set; }
        public string id { get; set; }
        public string email { get; set; }
        public string code { get; set; }
        public string misid { get; set; }
        public string phone { get; set; }
        public string fio { get; set; }
        /// <summary>
        /// bdate is a nullable long rather than a DateTime, so it may be absent.
        /// </summary>
        public long? bdate { get; set; }
        public string snils { get; set; }
    }

    public class RequestCrPatient
    {
        public Permit permit { get; set; }
        public Patient patient { get; set; }
        /// <summary>
        /// userId is a plain ulong and always has a value, while doctorId and clinicId may be null.
        /// </summary>
        public ulong userId { get; set; }
        public ulong? doctorId { get; set; }
        public string doctorName { get; set; }
        public ulong? clinicId { get; set; }
        public List<string> links { get; set; }
    }
    public class RequestProtocols
    {
        public Permit permit { get; set; }

        public Dictionary<string, string> parameters { get; set; }

        /// <summary>
        /// period defaults to (null, null), so both bounds are absent until set, and either end can
        /// be given alone.
        /// </summary>
        public (DateTime? start, DateTime? end) period{ get; set; } = (null, null);
    }

}
