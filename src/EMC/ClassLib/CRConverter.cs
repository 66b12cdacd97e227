/*
 * Converts between clinical-guide data and EMCProtoM records. DoConvertation builds a small tree
 * of patient records and writes it in one batch. SaveCRToProto packs an AnswerChecker's two
 * dictionaries into facts under two subjects. LoadFromProto finds those subjects again by level
 * and unpacks them with the reverse helpers. Concepts become subjects through ConceptToSubj.
 */
using System;
using System.Collections.Generic;
using ECPLib.ClinicalGuide.Models;
using ValteVik.EMC.Requests;
using ECPLib.Common.General.Models;

namespace ValteVik.EMC.ClassLib
{
    public static class CRConverter
    {
        /// <summary>
        /// Builds a StatusLocalis record and nests the Disease, CoDisease, AllergycStatus and
        /// Antropometry records under it and writes the five as one batch. The AC argument is not
        /// read.
        /// </summary>
        public static void DoConvertation(ECPLib.Common.Patient.Models.CheckLog CL, ECPLib.Common.Patient.Models.Patient Pat, UMKBRequests.Models.API.Codes.Permit permit, AnswerChecker AC)
        {
            // Author and patient go through GetIdFromL(...).Value, which drops the last four
            // digits. Lpu stays nullable, so a non-numeric clinic id leaves lpu null instead of
            // throwing.
            EMCProtoM MT = new EMCProtoM
            {
                id = CRCConstsLib.GetID("StatusLocalis"),
                author = CRCConstsLib.GetIdFromL(CL.doctor_id).Value,
                lpu = CRCConstsLib.GetIdFromL(CL.clinic_id),
                patient = CRCConstsLib.GetIdFromL(Pat.id).Value,
                time = DateTime.UtcNow
            };
            // The four child records copy MT._id into header when they are built, so this call has
            // to come before any of them are constructed.
            MT.GenerateId();
            EMCProtoM Sym = new EMCProtoM
            {
                id = CRCConstsLib.GetID("Disease"),
                header = MT._id,
                author = CRCConstsLib.GetIdFromL(CL.doctor_id).Value,
                lpu = CRCConstsLib.GetIdFromL(CL.clinic_id),
                patient = CRCConstsLib.GetIdFromL(Pat.id).Value,
                time = DateTime.UtcNow
            };
            // Each disease concept becomes a subject marked with status 1.
            foreach (Concept C in Pat.disease)
            {
                // ConceptToSubj returns null for a concept whose id is not numeric, and that
                // concept is left out of the list.
                if (ConceptToSubj(C, status: 1) is EMCSubject s) Sym.subjects.Add(s);
            }
            Sym.GenerateId();
            EMCProtoM CoDis = new EMCProtoM
            {
                id = CRCConstsLib.GetID("CoDisease"),
                header = MT._id,
                author = CRCConstsLib.GetIdFromL(CL.doctor_id).Value,
                lpu = CRCConstsLib.GetIdFromL(CL.clinic_id),
                patient = CRCConstsLib.GetIdFromL(Pat.id).Value,
                time = DateTime.UtcNow
            };
            foreach (Concept C in Pat.co_disease)
            {
                if (ConceptToSubj(C, status: 1) is EMCSubject s) CoDis.subjects.Add(s);
            }
            CoDis.GenerateId();

            EMCProtoM Alg = new EMCProtoM
            {
                id = CRCConstsLib.GetID("AllergycStatus"),
                header = MT._id,
                author = CRCConstsLib.GetIdFromL(CL.doctor_id).Value,
                lpu = CRCConstsLib.GetIdFromL(CL.clinic_id),
                patient = CRCConstsLib.GetIdFromL(Pat.id).Value,
                time = DateTime.UtcNow
            };
            foreach (Concept C in Pat.allergy)
            {
                if (ConceptToSubj(C, status: 1) is EMCSubject s) Alg.subjects.Add(s);
            }
            Alg.GenerateId();
            EMCProtoM Anatr = new EMCProtoM
            {
                id = CRCConstsLib.GetID("Antropometry"),
                header = MT._id,
                author = CRCConstsLib.GetIdFromL(CL.doctor_id).Value,
                lpu = CRCConstsLib.GetIdFromL(CL.clinic_id),
                patient = CRCConstsLib.GetIdFromL(Pat.id).Value,
                time = DateTime.UtcNow
            };
            // The list is replaced, so this record holds only the weight and height subjects added
            // below.
            Anatr.subjects = new List<EMCSubject>();
            // Each measurement is one cell at row 0, column 0 that carries its own unit code and
            // the field name used to tell the two apart.
            var weight = new EMCValTab
            {
                type = 0,
                row = 0,
                column = 0,
                unit_1 = 0x14,
                value_1 = Pat.weight,
                field = "weight"
            };
            var height = new EMCValTab
            {
                type = 0,
                row = 0,
                column = 0,
                unit_1 = 0x31,
                value_1 = Pat.growth,
                field = "height"
            };
            Anatr.subjects.Add(new EMCSubject
            {
                id = 6830044,
                level = 3004,
                valueTable = new List<EMCValTab> { weight }
            });
            Anatr.subjects.Add(new EMCSubject
            {
                id = 503044,
                level = 3004,
                valueTable = new List<EMCValTab> { height }
            });
            Anatr.GenerateId();
            // Linking runs only after every GenerateId call, so each child is attached to MT with
            // its final id. The two "-1" arguments are passed as given.
            Sym.AddSubToParent(MT, "-1", "-1");
            CoDis.AddSubToParent(MT, "-1", "-1");
            Alg.AddSubToParent(MT, "-1", "-1");
            Anatr.AddSubToParent(MT, "-1", "-1");
            // The parent and all four children are written by a single call, with MT first in the
            // list.
            new ProtoWriter().WriteProtocolsSP(new List<EMCProtoM> { MT, Sym, CoDis, Alg, Anatr });
        }
        /// <summary>
        /// Builds the record but does not write it; the caller decides what to do with the returned
        /// value. The parent is set only when paerntid is non-null.
        /// </summary>
        public static EMCProtoM SaveCRToProto(string idpat, string docid, string ClinicId, AnswerChecker AC, string paerntid = null)
        {
            var EMC = new EMCProtoM
            {
                id = CRCConstsLib.GetID("Other"),
                author = CRCConstsLib.GetIdFromL(docid).Value,
                lpu = CRCConstsLib.GetIdFromL(ClinicId),
                patient = CRCConstsLib.GetIdFromL(idpat).Value,
                time = DateTime.UtcNow
            };
            if (paerntid != null)
                EMC.parent = paerntid;
            // Personalization items become facts of this subject at levelEchecker, and clinical
            // recommendation nodes become facts of the next subject at levelENodes. LoadFromProto
            // relies on those two levels to split them again.
            var e = new EMCSubject
            {
                id = CRCConstsLib.EcheckerIdB,
                level = CRCConstsLib.levelEchecker,
                valueTable = new List<EMCValTab>(),
                facts = new List<EMCFact>(),
                status = 1
            };
            var en = new EMCSubject
            {
                id = CRCConstsLib.EnodesIdB,
                level = CRCConstsLib.levelENodes,
                valueTable = new List<EMCValTab>(),
                facts = new List<EMCFact>(),
                status = 1
            };
            foreach (var kvp in AC.checker)
            {
                e.facts.Add(PersonalizationItemToFuckt(kvp.Key, kvp.Value));
            }
            foreach (var kvp in AC.ClinRec)
            {
                en.facts.Add(ClinRecNodeToFuckt(kvp.Key, kvp.Value));
            }
            // Any earlier subjects list is replaced by exactly these two.
            EMC.subjects = new List<EMCSubject>
            {
                e, en
            };
            return EMC;
        }
        /// <summary>
        /// Reverses SaveCRToProto. Dictionary.Add throws ArgumentException when the same key
        /// appears twice across the matching facts. A fact without a value table is stored with a
        /// null item.
        /// </summary>
        public static AnswerChecker LoadFromProto(EMCProtoM EMP)
        {
            var answer = new AnswerChecker
            {
                checker = new Dictionary<string, PersonalizationItem>(),
                ClinRec = new Dictionary<string, ClinRecNode>()
            };
            // FindAll collects every subject at each level, so several subjects sharing a level
            // are merged into one dictionary.
            var subs = EMP.subjects.FindAll(x => x.level == CRCConstsLib.levelEchecker);
            var subs2 = EMP.subjects.FindAll(x => x.level == CRCConstsLib.levelENodes);
            foreach (var su in subs)
            {
                foreach (var fa in su.facts)
                {
                    var kv = FucktToPersonalizationItem(fa);
                    answer.checker.Add(kv.key, kv.val);
                }
            }
            foreach (var su in subs2)
            {
                foreach (var fa in su.facts)
                {
                    var kv = FucktToClinRecNode(fa);
                    answer.ClinRec.Add(kv.idee, kv.node);
                }
            }
            return answer;
        }
        /// <summary>
        /// Efficiency, warning and trust go into value_a to value_c, and everything else is stored
        /// as named values. FucktToClinRecNode reads both back.
        /// </summary>
        public static EMCFact ClinRecNodeToFuckt(string key, ClinRecNode node)
        {
            var fact = new EMCFact
            {
                value_a = node.efficiency,
                value_b = node.warning,
                value_c = node.trust
            };
            fact.AddValue("key", key);
            fact.AddValue("name", node.name);
            fact.AddValue("parents", node.parents);
            // The HashSet is copied into a List for storage. FucktToClinRecNode turns it back into
            // a HashSet, so element order is not preserved.
            fact.AddValue("childs", new List<string>(node.childs));
            fact.AddValue("type", node.type);
            fact.AddValue("comment", node.comment);
            fact.AddValue("schedulepreset", node.schedulepreset);
            fact.AddValue("intervalpreset", node.intervalpreset);
            return fact;
        }
        /// <summary>
        /// Single strings come back through GetValue and the two presets through GetValues. Childs
        /// is assigned only when a stored list exists, otherwise the node keeps the default from
        /// ClinRecNode's constructor.
        /// </summary>
        public static (string idee, ClinRecNode node) FucktToClinRecNode(EMCFact EF)
        {
            string key = EF.GetValue("key");
            var node = new ClinRecNode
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
            var childs = EF.GetValues("childs");
            if (childs != null)
                node.childs = new HashSet<string>(childs);
            return (key, node);
        }
        /// <summary>
        /// The value is stored twice, in value_a and in the cell's value_1, and sort is stored as
        /// both value_b and the cell row. The reader takes value from value_a and sort from the
        /// row. Type and parent are added as named values only when non-null, but the type also
        /// becomes the cell's field, which is where the reader gets it from.
        /// </summary>
        public static EMCFact PersonalizationItemToFuckt(string key, PersonalizationItem item)
        {
            var fact = new EMCFact
            {
                value_a = item.value,
                value_b = item.sort
            };
            fact.AddValue("key", key);
            if (item.type != null)
                fact.AddValue("type", item.type);
            if (item.parent != null)
                fact.AddValue("parent", item.parent);
            // Unit, page and sort are kept only in this single cell, and
            // FucktToPersonalizationItem reads only cell 0.
            var cell = new EMCValTab
            {
                unit_1 = item.unitid,
                value_1 = item.value,
                column = item.page,
                row = item.sort,
                field = item.type
            };
            fact.valueTable = new List<EMCValTab> { cell };
            return fact;
        }
        /// <summary>
        /// Keeps just the concept's level, in levelb, and its id as a named value.
        /// </summary>
        public static EMCFact ConceptToFkd(Concept cc)
        {
            var fact = new EMCFact
            {
                levelb = cc.level
            };
            fact.AddValue("id", cc.id);
            return fact;
        }
        /// <summary>
        /// Returns the key with a null item when the fact has no value table or an empty one, so
        /// LoadFromProto can still record the key.
        /// </summary>
        public static (string key, PersonalizationItem val) FucktToPersonalizationItem(EMCFact EF)
        {
            string key = EF.GetValue("key");
            if (EF.valueTable != null && EF.valueTable.Count >= 1)
            {
                var item = new PersonalizationItem
                {
                    type = EF.valueTable[0].field,
                    parent = EF.GetValue("parent"),
                    value = EF.value_a,
                    unitid = EF.valueTable[0].unit_1,
                    page = EF.valueTable[0].column,
                    sort = EF.valueTable[0].row
                };
                return (key, item);
            }
            else
                return (key, null);
        }
        /// <summary>
        /// Builds a subject whose id is the concept id parsed as a number. For example, "12345"
        /// gives subject 12345 and "A12" gives null. The name is stored under "Disease" only when
        /// it is non-empty.
        /// </summary>
        public static EMCSubject ConceptToSubj(Concept concept, uint? parent = null, double? status = null)
        {
            EMCSubject subject = null;
            ulong conceptId = 0;
            if (ulong.TryParse(concept.id, out conceptId))
            {
                subject = new EMCSubject
                {
                    id = conceptId,
                    level = concept.level,
                    status = status
                };
                if (concept.name != null && concept.name != string.Empty)
                {
                    subject.AddValue("Disease", concept.name);
                }
                // A non-empty fpid becomes a fact at level 3004. Non-numeric fpid text makes
                // GetIdFromS return null, and .Value then throws InvalidOperationException.
                if (concept.fpid != null && concept.fpid != string.Empty)
                {
                    subject.facts.Add(new EMCFact
                    {
                        id = CRCConstsLib.GetIdFromS(concept.fpid).Value,
                        level = 3004
                    });
                }
                return subject;
            }
            else
                return null;
        }
        public static EMCProtoM DoConvertationV2(ECPLib.Common.Patient.Models.CheckLog MS)
        {
            var EMP = new EMCProtoM();

            return EMP;
        }
    }
}
