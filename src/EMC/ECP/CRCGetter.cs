/*
 * Converts patient data and answer-checker state to and from EMCProtoM protocol records, and finds
 * stored records by type. SaveCRToProto packs the two AnswerChecker dictionaries into two subjects
 * made of facts, and LoadFromProto unpacks them again by subject level. The level and id constants
 * in CRCConstsLib link these two directions. DoConvertation builds a StatusLocalis tree and writes
 * it, while CRCGetter queries records through ProtoReader and writes them through ProtoWriter.
 * CRCConstsLib also maps string keys to type ids through HZ and parses numeric id strings.
 */
using ECPLib.ClinicalGuide.Models;
using ECPLib.Common.General.Models;
using ECPLib.Common.Patient.Models;
using ValteVik.EMC.Requests;
using MongoDB.Bson;
using MongoDB.Driver;
using SMCommonUtils;
using System;
using System.Collections.Generic;

namespace ValteVik.EMC.ECP
{
    public static class CRCGetter
    {
        /// <summary>
        /// Calls Intit only while MC2PP or its MC is null, so once both are set, later calls do
        /// nothing.
        /// </summary>
        public static void InitMongo()
        {
            if (EMC_instanse.MC2PP == null || EMC_instanse.MC2PP.MC == null)
            {
                EMC_instanse.Intit();
            }
        }

        /// <summary>
        /// Wraps the single protocol in a one-element list, because WriteProtocolsSP takes a batch;
        /// a new ProtoWriter is made on every call.
        /// </summary>
        public static void UpLoadProto(EMCProtoM PPC)
        {
            ProtoWriter PW = new ProtoWriter();
            PW.WriteProtocolsSP(new List<EMCProtoM>() { PPC });
        }

        public static void GetBllSht(ulong idpat, ulong idlpu)
        { 
        
        
        }

        /// <summary>
        /// The three filters are joined with &amp;, so a record must match all of them; with idlpu
        /// null, records from every clinic are returned. The default type 3350081 is the value HZ
        /// holds for "Other", which is the id SaveCRToProto gives its head.
        /// </summary>
        public static List<EMCProtoM> FindClRcs(ulong idpat, ulong? idlpu,ulong type=3350081)
        {
            var filter = Builders<EMCProtoM>.Filter.Eq(a => a.id, type);
            if (idlpu.HasValue)
                filter = filter & Builders<EMCProtoM>.Filter.Eq(a => a.lpu, idlpu.Value);
            filter = filter & Builders<EMCProtoM>.Filter.Eq(a => a.patient, idpat);
            var ProtoList = ProtoReader.GetSomeDocTSTAP(filter);
            // Sorts ascending by time, so the newest record is last; List.Sort is not stable, so
            // records with equal times may come back in any order.
            ProtoList.Sort((x, y) =>  x.time.CompareTo(y.time)   );
            return ProtoList;
        
        }

    }

    public static class CRConverter
    { 

            /// <summary>
            /// Builds a StatusLocalis head with disease, co-disease, allergy and anthropometry
            /// protocols attached as children, and writes the five as one batch. A non-numeric
            /// doctor or patient id throws on .Value, while the clinic id stays nullable.
            /// </summary>
            public static void DoConvertation(CheckLog CL, Patient Pat, AnswerChecker AC, HashSet<string> ActiveCRs = null)
            { 
                // GetIdFromL drops the last four digits, so a doctor_id of "1234567890" gives
                // author 123456; the same parse is repeated for each of the five protocols.
                EMCProtoM Head = new EMCProtoM { id = CRCConstsLib.GetID("StatusLocalis"), author = CRCConstsLib.GetIdFromL(CL.doctor_id).Value, lpu = CRCConstsLib.GetIdFromL(CL.clinic_id), patient = CRCConstsLib.GetIdFromL(Pat.id).Value, time = DateTime.UtcNow };
                // This call must come before the children are built, because each child copies
                // Head._id into its header.
                Head.GenerateId();
                EMCProtoM Disease = new EMCProtoM { id = CRCConstsLib.GetID("Disease"), header = Head._id, author = CRCConstsLib.GetIdFromL(CL.doctor_id).Value, lpu = CRCConstsLib.GetIdFromL(CL.clinic_id), patient = CRCConstsLib.GetIdFromL(Pat.id).Value, time = DateTime.UtcNow };
                foreach (var concept in Pat.disease)
                {
                    // ConceptToSubj returns null for a non-numeric concept id, and that concept is
                    // left out of subjects.
                    if (ConceptToSubj(concept, status: 1.0) is EMCSubject s) Disease.subjects.Add(s);
                }
            Disease.GenerateId();
                EMCProtoM CoDisease = new EMCProtoM { id = CRCConstsLib.GetID("CoDisease"), header = Head._id, author = CRCConstsLib.GetIdFromL(CL.doctor_id).Value, lpu = CRCConstsLib.GetIdFromL(CL.clinic_id), patient = CRCConstsLib.GetIdFromL(Pat.id).Value, time = DateTime.UtcNow };
                foreach (var concept in Pat.co_disease)
                {
                    if (ConceptToSubj(concept, status: 1.0) is EMCSubject s) CoDisease.subjects.Add(s);
                }
            CoDisease.GenerateId();

                EMCProtoM Allergy = new EMCProtoM { id = CRCConstsLib.GetID("AllergycStatus"), header = Head._id, author = CRCConstsLib.GetIdFromL(CL.doctor_id).Value, lpu = CRCConstsLib.GetIdFromL(CL.clinic_id), patient = CRCConstsLib.GetIdFromL(Pat.id).Value, time = DateTime.UtcNow };
                foreach (var concept in Pat.allergy)
                {
                    if (ConceptToSubj(concept, status: 1.0) is EMCSubject s) Allergy.subjects.Add(s);
                }
            Allergy.GenerateId();



            EMCProtoM Antr = new EMCProtoM { id = CRCConstsLib.GetID("Antropometry"), header = Head._id, author = CRCConstsLib.GetIdFromL(CL.doctor_id).Value, lpu = CRCConstsLib.GetIdFromL(CL.clinic_id), patient = CRCConstsLib.GetIdFromL(Pat.id).Value, time = DateTime.UtcNow };
            Antr.subjects = new List<EMCSubject>();
                // Weight and height each become a one-cell table at row 0, column 0, with value_1
                // taken straight from Pat; only unit_1 and field differ between them.
                var wg = new EMCValTab { type = 0, row = 0, column = 0, unit_1 = 20, value_1 = Pat.weight, field = "weight" };
                var gr = new EMCValTab { type = 0, row = 0, column = 0, unit_1 = 49, value_1 = Pat.growth, field = "height" };
                // Both anthropometry subjects use fixed ids and level 3004 rather than ids parsed
                // from concepts.
                Antr.subjects.Add(new EMCSubject { id = 6830044, level = 3004, valueTable = new List<EMCValTab> { wg } });
                Antr.subjects.Add(new EMCSubject { id = 503044, level = 3004, valueTable = new List<EMCValTab> { gr } });
            Antr.GenerateId();
                // All four children are attached to Head with the same "-1" arguments before the
                // write, so the batch goes out with these links already set.
                Disease.AddSubToParent(Head, "-1", "-1");
                CoDisease.AddSubToParent(Head, "-1", "-1");
                Allergy.AddSubToParent(Head, "-1", "-1");
                Antr.AddSubToParent(Head, "-1", "-1");
                // Head and its four children are written in a single WriteProtocolsSP call, with
                // the head first.
                new ProtoWriter().WriteProtocolsSP(new List<EMCProtoM> { Head, Disease, CoDisease, Allergy, Antr });
        }
        /// <summary>
        /// Builds the head but does not write it or call GenerateId; storing it is left to the
        /// caller, for example through UpLoadProto. ActiveCRs is stored under "activeCrs", which is
        /// the name LoadFromProto reads back.
        /// </summary>
        public static EMCProtoM SaveCRToProto(string idpat, string docid, string ClinicId, AnswerChecker AC,string parentid=null,List<string> ActiveCRs=null)
        { 
            EMCProtoM Head = new EMCProtoM { id = CRCConstsLib.GetID("Other"), author = CRCConstsLib.GetIdFromL(docid).Value, lpu = CRCConstsLib.GetIdFromL(ClinicId), patient = CRCConstsLib.GetIdFromL(idpat).Value, time = DateTime.UtcNow };
            if (ActiveCRs != null)
                Head.AddValue("activeCrs", ActiveCRs); 
            if (parentid != null)
                Head.parent = parentid;
            // The two subjects are told apart only by their levels, 1941 and 1945; LoadFromProto
            // splits them on these levels, so changing a constant makes older records unreadable.
            EMCSubject CHK = new EMCSubject {id=CRCConstsLib.EcheckerIdB,level=CRCConstsLib.levelEchecker,status=1,valueTable=new List<EMCValTab>(),facts=new List<EMCFact>() };
            EMCSubject NODE = new EMCSubject { id = CRCConstsLib.EnodesIdB, level = CRCConstsLib.levelENodes, status = 1, valueTable = new List<EMCValTab>(), facts = new List<EMCFact>() };
            // Each dictionary entry becomes one fact, with the dictionary key stored inside the
            // fact as "key".
            foreach(var KVP in AC.checker)
            { CHK.facts.Add(PersonalizationItemToFuckt(KVP.Key, KVP.Value)); }
            foreach (var KVP in AC.ClinRec)
            { NODE.facts.Add(ClinRecNodeToFuckt(KVP.Key, KVP.Value)); }
            Head.subjects = new List<EMCSubject> { CHK, NODE };
            return Head;
        }


        /// <summary>
        /// All subjects at a given level are merged, so two checker subjects are read into one
        /// dictionary. Dictionary.Add throws if a key appears twice across those facts.
        /// </summary>
        public static (AnswerChecker, List<string>) LoadFromProto(EMCProtoM EMP)
        {
            List<string> ActiveCRs = null;
            AnswerChecker AC = new AnswerChecker {checker=new Dictionary<string, PersonalizationItem>(),ClinRec=new Dictionary<string, ClinRecNode>() };
            var EchPP = EMP.subjects.FindAll(x => x.level == CRCConstsLib.levelEchecker);
            var EncPP = EMP.subjects.FindAll(x => x.level == CRCConstsLib.levelENodes);

            ActiveCRs = EMP.GetValues("activeCrs");
            foreach (var EP in EchPP)
            { 
                foreach(var FC in EP.facts)
                {
                    var Inpt = FucktToPersonalizationItem(FC);
                    AC.checker.Add(Inpt.Item1, Inpt.Item2);
                }
            }
            foreach (var EN in EncPP)
            {
                foreach (var FC in EN.facts)
                {
                    var Inpt = FucktToClinRecNode(FC);
                    AC.ClinRec.Add(Inpt.Item1, Inpt.Item2);
                }
            }
 


            return (AC, ActiveCRs);
        }

        /// <summary>
        /// efficiency, warning and trust go into value_a, value_b and value_c, and everything else
        /// becomes a named value. The set childs is copied into a List, and List's constructor
        /// throws on a null set.
        /// </summary>
        public static EMCFact ClinRecNodeToFuckt(string key, ClinRecNode node)
        {
            EMCFact EF = new EMCFact { value_a=node.efficiency,value_b=node.warning,value_c=node.trust};
                EF.AddValue("key", key);
                EF.AddValue("name", node.name);
            EF.AddValue("parents", node.parents );
            EF.AddValue("childs", new List<string>(node.childs));
            EF.AddValue("type", node.type);
            EF.AddValue("comment", node.comment);
            EF.AddValue("schedulepreset", node.schedulepreset);
            EF.AddValue("intervalpreset", node.intervalpreset);
            return EF;
        }
        /// <summary>
        /// childs is replaced only when a stored list exists; otherwise it keeps whatever value the
        /// ClinRecNode initializer gives it.
        /// </summary>
        public static (string,ClinRecNode) FucktToClinRecNode( EMCFact EF)
        {
            string key = EF.GetValue("key");
            ClinRecNode Vl = new ClinRecNode
            {
                name = EF.GetValue("name"),
                parents = EF.GetValue("parents"),
                type = EF.GetValue("type"),
                comment = EF.GetValue("comment"),
                schedulepreset = EF.GetValues("schedulepreset"),
                intervalpreset = EF.GetValues("intervalpreset"),
                efficiency = EF.value_a,
                warning = EF.value_b,
                trust = EF.value_c
            };
            var CHDS = EF.GetValues("childs");
            if (CHDS != null)
                Vl.childs = new HashSet<string>(CHDS);
            return (key, Vl);
        }
        /// <summary>
        /// value is written both to value_a and to value_1, and sort both to value_b and to row.
        /// FucktToPersonalizationItem reads value_a, row, column, unit_1, field and "parent" back,
        /// so value_b and the named "type" are not used when loading.
        /// </summary>
        public static EMCFact PersonalizationItemToFuckt(string key, PersonalizationItem item)
        {
            EMCFact EF = new EMCFact { value_a=item.value,value_b=item.sort};
            EF.AddValue("key",key );
            if (item.type != null)
                EF.AddValue("type", item.type);
            if (item.parent != null)
                EF.AddValue("parent", item.parent);
            var ValTmp = new EMCValTab { unit_1 = item.unitid, value_1 = item.value, column = item.page, row = item.sort, field = item.type };
            EF.valueTable = new List<EMCValTab>() { ValTmp };
            return EF;
        }

        /// <summary>
        /// Keeps only the concept's level, as levelb, and its id, as a named value.
        /// </summary>
        public static EMCFact ConceptToFkd(Concept cc)
        {
            EMCFact EF = new EMCFact {levelb=cc.level};
            EF.AddValue("id", cc.id);
            return EF;
        }

        public static (string, PersonalizationItem) FucktToPersonalizationItem(EMCFact EF)
        {
            string key = EF.GetValue("key");
            // A fact with no table row gives a null item, and LoadFromProto stores that null under
            // the fact's key.
            if (EF.valueTable != null && EF.valueTable.Count >= 1)
            {
                PersonalizationItem PI = new PersonalizationItem { type = EF.valueTable[0].field, parent = EF.GetValue("parent"), value = EF.value_a, unitid = EF.valueTable[0].unit_1, page = EF.valueTable[0].column, sort = EF.valueTable[0].row };

            return (key,PI);
            }
            else
                return (key, null);
        }
        /// <summary>
        /// Returns null when concept.id is not a number, for example "A12", so callers must test
        /// for null. The name is added as "Disease" only when it is not empty. A non-empty fpid
        /// that is not numeric throws on .Value.
        /// </summary>
        public static EMCSubject ConceptToSubj(Concept concept,uint? parent=null,double? status=null)
        {
            EMCSubject Cov = null;
            ulong TryIDx = 0;
            if (ulong.TryParse(concept.id,out TryIDx))
            {
                Cov = new EMCSubject { id = TryIDx, level = concept.level, status = status };
                if (concept.name != null && concept.name != string.Empty)
                {
                    Cov.AddValue("Disease", concept.name);
                }
                if (concept.fpid != null && concept.fpid != String.Empty)
                {
                    Cov.facts.Add(new EMCFact { id = CRCConstsLib.GetIdFromS(concept.fpid).Value, level = 3004 });
                }

                return Cov;
            }
            else
                return null;
        }

        public static EMCProtoM DoConvertationV2(CheckLog MS)
        { 
            return new EMCProtoM();

        }



    }


    public static class CRCConstsLib
    {
        /// <summary>
        /// These public static fields are mutable; the same values must be used when a record is
        /// saved and when it is loaded.
        /// </summary>
        public static uint levelEchecker = 1941;
        public static ulong EcheckerIdB = 1110404;

        public static uint levelENodes = 1945;
        public static ulong EnodesIdB = 1120404;
        /// <summary>
        /// Returns true only for values of 1.0 or more, so 0.99 and NaN both give false; it never
        /// returns null.
        /// </summary>
        public static bool? DtoB(double dval)
        {
            if (dval >= 1.0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Converts back: null gives null, true gives 1.0 and false gives 0.0, so DtoB(BtoD(true))
        /// is true.
        /// </summary>
        public static double? BtoD(bool? bval)
        {
            if (bval == null)
                return null;
            if (bval.Value)
                return 1.0;
            else
                return 0.0;


        }

        /// <summary>
        /// A key that is unknown or misspelled, such as "Allergy" instead of "AllergycStatus",
        /// silently gives 0 instead of throwing.
        /// </summary>
        public static ulong GetID(string Key)
        {
            ulong typeId = 0;
            if (HZ.TryGetValue(Key, out typeId))
            {
                return typeId;

            }
            else
                return 0;
        }

        /// <summary>
        /// Keeps the last seven digits: "123456789" gives 3456789.
        /// </summary>
        public static ulong? GetIdFromLold(string val)
        {
            ulong number = 0;

            if (ulong.TryParse(val, out number))
            {
                return number % 10000000;
            }
            return null;
        }
        /// <summary>
        /// Subtracting the remainder before dividing gives the same result as integer division:
        /// "1234567890" gives (1234567890 − 7890) / 10000 = 123456. Values below 10000 give 0, and
        /// negative or non-numeric strings give null.
        /// </summary>
        public static ulong? GetIdFromL(string val)
        {
            ulong number = 0;
            if (ulong.TryParse(val, out number))
            {
                ulong Rem = number % 10000;
                return (number - Rem) / 10000;
            }
            return null;
        }

        /// <summary>
        /// Parses the whole string with no digits dropped, unlike GetIdFromL.
        /// </summary>
        public static ulong? GetIdFromS(string val)
        {
            ulong number = 0;

            if (ulong.TryParse(val, out number))
            {
                return number;
            }
            return null;
        }
        #region dict

        /// <summary>
        /// Lookups use the default comparer, which is case-sensitive, so callers must spell keys
        /// exactly as they appear here.
        /// </summary>
        public static Dictionary<string, ulong> HZ = new Dictionary<string, ulong>
        {
            { "StatusLocalis", 900081 }, { "Symphtoms", 3330081 }, { "Antropometry", 3320081 }, { "Research", 2690081 },
            { "HZSHIT2", 3340081 }, { "Anamnez", 1000081 }, { "Other", 3350081 }, { "FT", 20034 },
            {"AllergycStatus",310081},{"Disease",2670081},{"CoDisease",2680081}
        };

        #endregion

    }


}
