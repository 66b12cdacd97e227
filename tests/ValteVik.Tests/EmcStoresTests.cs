/*
 * Tests the storage layer directly against MongoDB: patient writes and reads, batched protocol
 * writes and reads, saved guide state, and the protocol filter builders. Most tests write data and
 * then read it back through the reader methods or the raw collections on EMC_instanse.MC2PP. The
 * database is shared across tests and runs, so each test uses its own patient ids. Found keeps
 * only the keys the test itself wrote before comparing. WriteFilterFixture stores three protocols
 * that differ in patient, author, clinic, type, status, time, subject and parent link, so each
 * filter case selects a known subset of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ECPLib.ClinicalGuide.Models;
using ECPLib.Common.General.Models;
using ECPLib.Common.Patient.Models;
using MongoDB.Bson;
using MongoDB.Driver;
using ValteVik.EMC;
using ValteVik.EMC.ECP;
using ValteVik.EMC.ECP.Req;
using ValteVik.EMC.Filters;
using ValteVik.EMC.Requests;
using Xunit;
using SemanticAlert = UMKBRequests.Models.API.Semantic.Alert;

namespace ValteVik.Tests
{
    public class EmcStoresTests
    {
        /// <summary>
        /// Reads straight from the patient collection; returns null when no patient has that id.
        /// </summary>
        internal static Patient Stored(string id) => EMC_instanse.MC2PP.CurrentPatClctn.Find(p => p.id == id).FirstOrDefault();

        /// <summary>
        /// Keeps only ids in mine and orders them by their position in mine, so results can be
        /// compared with k[0], k[1], … whatever order the database returns.
        /// </summary>
        static List<string> Found(FilterDefinition<EMCProtoM> filter, List<string> mine) =>
            ProtoReader.GetSomeDocTSTAP(filter).Select(p => p._id).Where(mine.Contains).OrderBy(mine.IndexOf).ToList();

        /// <summary>
        /// Builds the actualproto shape that the prescription update stores: the "drugs" key mapped
        /// to a single protocol id.
        /// </summary>
        static Dictionary<string, HashSet<string>> Actual(string id) => new Dictionary<string, HashSet<string>> { ["drugs"] = new HashSet<string> { id } };

        /// <summary>
        /// Both patients are named Ivanov Petr; the emails differ only where the first has "." and
        /// the second has "X". A search for the first email that returned both would mean "." was
        /// treated as a regex wildcard.
        /// </summary>
        static void WriteTwoPatients() => PatWriter.WritePatientsSPM(new List<Patient> {
            new Patient { id = "4230119", fio = "Ivanov Petr", email = "ivanov.p@clinic.test", birthdate = 631152000000, snils = "112-233-445 95" },
            new Patient { id = "4240119", fio = "Ivanov Petr", email = "ivanovXp@clinic.test", birthdate = 662688000000 } });

        [Fact]
        public void PatientIsWrittenThenPatched()
        {
            Hosts.Up();
            var pat = new Patient { id = "4200119", fio = "Orlova Anna", email = "orlova@clinic.test" };
            // JustWritePtM returns an object that holds a SemanticAlert; on success its message
            // echoes the patient id.
            var al = (SemanticAlert)PatWriter.JustWritePtM(pat);
            Assert.Equal((200, "4200119"), (al.code, al.message));
            pat.fio = "Orlova-Grin Anna";
            Assert.Equal(200, ((SemanticAlert)PatWriter.UpsertMongoPatient(pat)).code);
            // A null result means the update succeeded; .Result blocks until the async update
            // finishes.
            Assert.Null(PatWriter.UpdatePatientPrescriptsAsync("4200119", Actual("p1")).Result);
            Assert.Null(PatWriter.UpdateGenpassportExist("4200119", true));
            // Single shows that the upsert replaced the stored patient rather than adding a second
            // one.
            var back = Assert.Single(EMC_instanse.MC2PP.CurrentPatClctn.Find(p => p.id == "4200119").ToList());
            Assert.Equal(("Orlova-Grin Anna", true), (back.fio, back.genpassport_exist));
            Assert.Equal(new[] { "p1" }, back.actualproto["drugs"]);
        }

        [Fact]
        public void PatientWritesKeepTheirRules()
        {
            Hosts.Up();
            // Two patients with the same id in one batch: the later one wins, so "Second" is
            // stored.
            PatWriter.WritePatientsSPM(new List<Patient> { new Patient { id = "4210119", fio = "First" }, new Patient { id = "4210119", fio = "Second" } });
            Assert.Equal("Second", Stored("4210119").fio);
            // Updates for an id that was never written still return null and create nothing, as
            // the Stored check below shows.
            Assert.Null(PatWriter.UpdateGenpassportExist("4290119", true));
            Assert.Null(PatWriter.UpdatePatientPrescriptsAsync("4290119", Actual("p2")).Result);
            Assert.Null(Stored("4290119"));
            // This call with these two key strings is expected to fail with a message containing
            // "miscode" and to write nothing.
            Assert.Contains("miscode", PatWriter.UpSertPatient(new Patient { id = "4220119" }, "key1", "k").Message);
            Assert.Null(Stored("4220119"));
        }

        [Fact]
        public void PatientIsFoundByItsFields()
        {
            Hosts.Up();
            WriteTwoPatients();
            // The email is matched without regard to case, and "." matches only itself, so 4240119
            // is not returned.
            var byMail = new PatReader().FindPatient(new ReqPatientM { currentPat = new Patient { email = "IVANOV.P@clinic.test" } });
            Assert.Equal(new[] { "4230119" }, byMail.Select(p => p.id));
            Assert.Equal(new[] { "4230119" }, PatReader.CheckPatientsEmail("Ivanov.P@Clinic.Test").Select(p => p.id));
        }

        [Fact]
        public void PatientSearchMatchesWholeFieldsTogether()
        {
            Hosts.Up();
            WriteTwoPatients();
            // A tail of a stored email matches nothing, so the whole field must match.
            Assert.Empty(PatReader.CheckPatientsEmail("p@clinic.test"));
            // An email from one patient and a snils from the other match no one, because the given
            // fields must all match the same patient.
            Assert.Empty(PatReader.TryFindPat(new ReqPatientM { currentPat = new Patient { email = "ivanovxp@clinic.test", snils = "112-233-445 95" } }));
            Assert.Equal(new[] { "4230119" }, PatReader.TryFindPat(new ReqPatientM { currentPat = new Patient { id = "4230119", fio = "Ivanov Petr" } }).Select(p => p.id));
        }

        [Fact]
        public void BatchLinksParentsHeadersAndSubprotocols()
        {
            Hosts.Up();
            // Child and leaf carry header "0", and the string arguments below link them by batch
            // position: root is 0, child is 1, leaf is 2.
            var root = new EMCProtoM { id = 3350081, patient = 433, author = 51, time = DateTime.UtcNow };
            var child = new EMCProtoM { id = 20034, patient = 433, author = 51, header = "0", time = DateTime.UtcNow };
            var leaf = new EMCProtoM { id = 20034, patient = 433, author = 51, header = "0", time = DateTime.UtcNow };
            root.MakeSubProto(child, "0", "1");
            leaf.AddSubToParent(child, "1", "2");
            // keys comes back in batch order; failed is null when the whole batch is written.
            var (keys, failed) = new ProtoWriter().WriteProtocolsSP(new List<EMCProtoM> { root, child, leaf });
            Assert.Null(failed);
            var back = ProtoReader.GetSomeDocTSTAP(Builders<EMCProtoM>.Filter.In(x => x._id, keys)).ToDictionary(p => p._id);
            Assert.Equal(3, back.Count);
            Assert.Equal(new[] { keys[1] }, back[keys[0]].subproto);
            // The child's parent and header, given as "0", both become the root's key; the leaf's
            // header also becomes the root's key, while its parent becomes the child's key.
            Assert.Equal((keys[0], keys[0]), (back[keys[1]].parent, back[keys[1]].header));
            Assert.Equal(new[] { keys[2] }, back[keys[1]].subproto);
            Assert.Equal((keys[1], keys[0]), (back[keys[2]].parent, back[keys[2]].header));
            Assert.Equal(3, EMC_instanse.MC2PP.CurrentProtoClctn.CountDocuments(Builders<EMCProtoM>.Filter.In(x => x._id, keys)));
        }

        [Fact]
        public void BatchesAreRejectedWholeAndFollowTheirHeadersMonth()
        {
            Hosts.Up();
            var pw = new ProtoWriter();
            // The second protocol names a parent but no header, so the whole batch is refused:
            // keys is null, failed holds index 1, and not even the valid first protocol is stored.
            var (keys, failed) = pw.WriteProtocolsSP(new List<EMCProtoM> { new EMCProtoM { patient = 434 }, new EMCProtoM { patient = 434, parent = "0" } });
            Assert.Null(keys);
            Assert.Equal(new[] { 1 }, failed);
            Assert.Empty(ProtoReader.GetSomeDocTSTAP(Builders<EMCProtoM>.Filter.Eq(x => x.patient, 434ul)));

            // The collection "2024_03" is created if missing so that a protocol whose ObjectId
            // falls in March 2024 has a month collection to go to.
            var db = new MongoClient(MngConsts.Proto.Connect).GetDatabase(MngConsts.Proto.DataBase);
            if (!db.ListCollectionNames().ToList().Contains("2024_03")) db.CreateCollection("2024_03");
            string march = ObjectId.GenerateNewId(new DateTime(2024, 3, 5, 0, 0, 0, DateTimeKind.Utc)).ToString();
            (keys, failed) = pw.WriteProtocolsSP(new List<EMCProtoM> { new EMCProtoM { _id = march, patient = 435 }, new EMCProtoM { patient = 435, parent = "0", header = "0" } });
            // The child has no _id of its own, yet both protocols land in "2024_03", so the child
            // follows the month of the protocol it points to.
            Assert.Equal(2, db.GetCollection<EMCProtoM>("2024_03").CountDocuments(Builders<EMCProtoM>.Filter.In(x => x._id, keys)));
            string noMonth = ObjectId.GenerateNewId(new DateTime(2001, 1, 5, 0, 0, 0, DateTimeKind.Utc)).ToString();
            (keys, failed) = pw.WriteProtocolsSP(new List<EMCProtoM> { new EMCProtoM { _id = noMonth, patient = 441 }, new EMCProtoM { patient = 441 } });
            Assert.Equal(new[] { 0 }, failed);

            // In the Tst variant the parent index "0" is replaced by tst[0], but the explicit
            // subproto entry "5" is kept as given.
            var tst = pw.WriteProtocolsSPTst(new List<EMCProtoM> { new EMCProtoM { patient = 436, time = DateTime.UtcNow }, new EMCProtoM { patient = 436, parent = "0", subproto = new List<string> { "5" }, time = DateTime.UtcNow } });
            var kid = EMC_instanse.MC2PP.CurrentProtoClctn.Find(x => x._id == tst[1]).Single();
            Assert.Equal(tst[0], kid.parent);
            Assert.Equal(new[] { "5" }, kid.subproto);
        }

        [Fact]
        public void GuideStateIsSavedAndLoadedBack()
        {
            Hosts.Up();
            // Sets up the guide store before any save or search.
            CRCGetter.InitMongo();
            var ac = new AnswerChecker
            {
                checker = new Dictionary<string, PersonalizationItem> { ["weight"] = new PersonalizationItem { type = "num", parent = "anthro", value = 72.5, unitid = 20, page = 2, sort = 3 } },
                ClinRec = new Dictionary<string, ClinRecNode> { ["n1"] = new ClinRecNode { name = "Step 1", parents = "root", childs = new HashSet<string> { "n2", "n3" }, type = "drug", efficiency = 0.8, warning = 0.1, trust = 0.9, schedulepreset = new List<string> { "2x" } } }
            };
            // The ids are passed as strings; the test expects the stored record to show patient
            // 437, author 51 and lpu 61.
            CRCGetter.UpLoadProto(CRConverter.SaveCRToProto("4370119", "510120", "610121", ac, ActiveCRs: new List<string> { "cr7" }));
            var found = Assert.Single(CRCGetter.FindClRcs(437, null));
            Assert.Equal((51ul, (ulong?)61), (found.author, found.lpu));
            // LoadFromProto returns the rebuilt AnswerChecker and the list of active records saved
            // with it.
            var (back, active) = CRConverter.LoadFromProto(found);
            Assert.Equal(new[] { "cr7" }, active);
            var item = back.checker["weight"];
            Assert.Equal(("num", "anthro", (double?)72.5, (ulong?)20, 2, 3), (item.type, item.parent, item.value, item.unitid, item.page, item.sort));
            var node = back.ClinRec["n1"];
            Assert.Equal(("Step 1", "root", "drug", (double?)0.8, (double?)0.1, (double?)0.9), (node.name, node.parents, node.type, node.efficiency, node.warning, node.trust));
            // childs is a HashSet with no fixed order, so it is sorted before comparing.
            Assert.Equal(new[] { "n2", "n3" }, node.childs.OrderBy(c => c));
            Assert.Equal(new[] { "2x" }, node.schedulepreset);
            Assert.Equal(CRCConstsLib.EnodesIdB, found.subjects.Single(s => s.level == CRCConstsLib.levelENodes).id);
            // The CRConverter in ValteVik.EMC.ClassLib is a separate type; it writes the two
            // subject ids 1110404 and 1120404, and its own loader reads back the same scores.
            var older = ValteVik.EMC.ClassLib.CRConverter.SaveCRToProto("4370119", "510120", "610121", ac);
            Assert.Equal(new ulong[] { 1110404, 1120404 }, older.subjects.Select(s => s.id));
            var olderNode = ValteVik.EMC.ClassLib.CRConverter.LoadFromProto(older).ClinRec["n1"];
            Assert.Equal(((double?)0.8, (double?)0.1, (double?)0.9), (olderNode.efficiency, olderNode.warning, olderNode.trust));
        }

        [Fact]
        public void GuideRecordsAreSelectedByClinicAndTypeOldestFirst()
        {
            Hosts.Up();
            var empty = new AnswerChecker { checker = new Dictionary<string, PersonalizationItem>(), ClinRec = new Dictionary<string, ClinRecNode>() };
            var newer = CRConverter.SaveCRToProto("4380119", "510120", "610121", empty);
            var older = CRConverter.SaveCRToProto("4380119", "510120", "620121", empty);
            // Moves the second record one day earlier so the order of the search results can be
            // checked.
            older.time = newer.time.AddDays(-1);
            CRCGetter.UpLoadProto(newer);
            CRCGetter.UpLoadProto(older);
            // A null clinic returns both records, oldest first; clinic 61 returns only the one
            // saved with "610121".
            Assert.Equal(new[] { older._id, newer._id }, CRCGetter.FindClRcs(438, null).Select(p => p._id));
            Assert.Equal(new[] { newer._id }, CRCGetter.FindClRcs(438, 61).Select(p => p._id));
            // A type id that matches neither record gives an empty result.
            Assert.Empty(CRCGetter.FindClRcs(438, null, 20034));
            // No ActiveCRs were passed when saving, so the active list loads as null.
            Assert.Null(CRConverter.LoadFromProto(newer).Item2);

            var none = new List<Concept>();
            // The patient has two diseases, "4101" and "x"; the checks below expect exactly one
            // Disease record, with subject 4101.
            CRConverter.DoConvertation(new CheckLog { doctor_id = "510120", clinic_id = "610121" }, new Patient { id = "4410119", disease = new List<Concept> { new Concept { id = "4101" }, new Concept { id = "x" } }, co_disease = none, allergy = none, weight = 70 }, null);
            var head = Assert.Single(CRCGetter.FindClRcs(441, 61, CRCConstsLib.GetID("StatusLocalis")));
            var disease = Assert.Single(CRCGetter.FindClRcs(441, 61, CRCConstsLib.GetID("Disease")));
            // The Disease record's parent and header both point to the StatusLocalis record, which
            // lists 4 subprotocols.
            Assert.Equal((head._id, head._id, 4101ul), (disease.parent, disease.header, disease.subjects.Single().id));
            Assert.Equal(4, head.subproto.Count);
        }

        static List<string> WriteFilterFixture()
        {
            // Builds a one-subject list at level 3004 for the given id.
            var subj = new Func<ulong, List<EMCSubject>>(id => new List<EMCSubject> { new EMCSubject { id = id, level = 3004 } });
            var a = new EMCProtoM { patient = 4310119, author = 510120, lpu = 610121, id = 20034, status = 1, time = new DateTime(2025, 3, 10, 0, 0, 0, DateTimeKind.Utc), subjects = subj(7001) };
            var b = new EMCProtoM { patient = 4310119, author = 520120, lpu = 620121, id = 3350081, status = 0, time = new DateTime(2025, 3, 20, 0, 0, 0, DateTimeKind.Utc), subjects = subj(7002) };
            // c belongs to another patient and links to a through parent and header "0"; its time,
            // 2 April, sits exactly on one upper bound used below.
            var c = new EMCProtoM { patient = 4320119, author = 510120, lpu = 610121, id = 20034, status = 1, header = "0", parent = "0", time = new DateTime(2025, 4, 2, 0, 0, 0, DateTimeKind.Utc), subjects = subj(7001) };
            // The keys come back in batch order, so k[0], k[1] and k[2] are a, b and c.
            return new ProtoWriter().WriteProtocolsSP(new List<EMCProtoM> { a, b, c }).keys;
        }

        [Fact]
        public void FiltersSelectStoredProtocols()
        {
            Hosts.Up();
            var k = WriteFilterFixture();
            // c has the same type as a but belongs to another patient, so only a matches.
            var (byFields, _) = ProtocolsFieldsChecker.MakeFilterBy(new Dictionary<string, string> { ["patient"] = "4310119", ["type"] = "20034" }, null, null);
            Assert.Equal(new[] { k[0] }, Found(byFields, k));
            // a's time equals the start, 10 March, and is included; c on 2 April falls after the 1
            // April end.
            var (byDoctorInMarch, _) = ProtocolsFieldsChecker.MakeFilterBy(new Dictionary<string, string> { ["doctor"] = "510120" }, new DateTime(2025, 3, 10, 0, 0, 0, DateTimeKind.Utc), new DateTime(2025, 4, 1, 0, 0, 0, DateTimeKind.Utc));
            Assert.Equal(new[] { k[0] }, Found(byDoctorInMarch, k));
            // The header value k[0] matches c because a's key replaced c's header "0" when the
            // batch was written.
            var (byHeaderStatus, _) = ProtocolsFieldsChecker.MakeFilterBy(new Dictionary<string, string> { ["header"] = k[0], ["status"] = "1", ["clinic"] = "610121" }, null, null);
            Assert.Equal(new[] { k[2] }, Found(byHeaderStatus, k));

            var window = new ProtocolsFilter { From = new DateTime(2025, 3, 10, 0, 0, 0, DateTimeKind.Utc), To = new DateTime(2025, 4, 2, 0, 0, 0, DateTimeKind.Utc) };
            window.DoctorIds.Add(510120);
            // c has the same author but its time equals To, 2 April, and is left out, so this
            // upper bound is exclusive.
            Assert.Equal(new[] { k[0] }, Found(FilterMaker.MakeFilterHeadersAndIds(window), k));
            // The non-numeric patient id "abc" sits beside "4320119"; a also has drug 7001 but
            // belongs to a patient not in the set, so only c matches.
            var stats = new ECPStatisticsProtocolsFilter { From = window.From, To = new DateTime(2025, 5, 1), ClinicIds = new HashSet<ulong> { 610121, 620121 }, PatientIds = new HashSet<string> { "4320119", "abc" }, DrugIds = new HashSet<string> { "7001" } };
            Assert.Equal(new[] { k[2] }, Found(FilterMaker.MakeFilterHeadersAndIds(stats.ToProtocolFilter()), k));
            stats.PatientIds = null;
            stats.DrugIds = new HashSet<string> { "7002" };
            Assert.Empty(Found(FilterMaker.MakeFilterHeadersAndIds(stats.ToProtocolFilter()), k));

            Assert.Equal(new[] { k[0], k[1] }, Found(EMCMethods.MakeMultiFilter(new List<string> { k[0], k[1] }, "_id"), k));
            // A list of long values matches the numeric patient field; the same number given as a
            // string, checked in the next test, matches nothing.
            Assert.Equal(new[] { k[2] }, Found(EMCMethods.MakeMultiFilter(new List<long> { 4320119 }, "patient"), k));
            // A list of protocols is matched on the _id of each protocol in the list.
            Assert.Equal(new[] { k[1] }, Found(EMCMethods.MakeMultiFilter(new List<EMCProtoM> { new EMCProtoM { _id = k[1] } }, "_id"), k));
            // Selects the given protocol and every protocol whose header is that protocol, here a
            // and its child c.
            Assert.Equal(new[] { k[0], k[2] }, Found(EMCMethods.MakeFilterHeadersAndIds(new List<string> { k[0] }), k));
        }

        [Fact]
        public void FilterBuildersRefuseBadInputAndSelectByEachSet()
        {
            Hosts.Up();
            var k = WriteFilterFixture();
            // A non-numeric doctor id gives no filter at all.
            Assert.Null(ProtocolsFieldsChecker.MakeFilterBy(new Dictionary<string, string> { ["doctor"] = "abc" }, null, null).Item1);
            // A negative doctor id is reported in the message, which names the field.
            Assert.Contains("doctor", ProtocolsFieldsChecker.MakeFilterBy(new Dictionary<string, string> { ["patient"] = "4310119", ["doctor"] = "-5" }, null, null).Item2);
            // An unknown field name like "ward" and an empty status value both produce an error
            // message.
            Assert.NotNull(ProtocolsFieldsChecker.MakeFilterBy(new Dictionary<string, string> { ["ward"] = "1" }, null, null).Item2);
            Assert.NotNull(ProtocolsFieldsChecker.MakeFilterBy(new Dictionary<string, string> { ["status"] = "" }, null, null).Item2);
            // A null list gives a null filter, while an empty list gives a filter that matches
            // none of this test's protocols.
            Assert.Null(EMCMethods.MakeMultiFilter((List<string>)null, "_id"));
            Assert.Empty(Found(EMCMethods.MakeMultiFilter(new List<string>(), "_id"), k));
            Assert.Empty(Found(EMCMethods.MakeMultiFilter(new List<string> { "4320119" }, "patient"), k));

            var all = new ProtocolsFilter { From = new DateTime(2025, 1, 1), To = new DateTime(2026, 1, 1) };
            // The window covers the whole of 2025 and sets no id filters, so all three protocols
            // match.
            Assert.Equal(k, Found(FilterMaker.MakeFilterHeadersAndIds(all), k));
            all.PatientIds.Add(4310119);
            all.ProtocolTypeIds.Add(3350081);
            // Patient and type filters must both match: only b has patient 4310119 and type
            // 3350081.
            Assert.Equal(new[] { k[1] }, Found(FilterMaker.MakeFilterHeadersAndIds(all), k));
            all.DepartmentIds.Add(610121);
            // b's lpu is 620121, so adding department 610121 excludes it and nothing is left.
            Assert.Empty(Found(FilterMaker.MakeFilterHeadersAndIds(all), k));
            var bySubject = new ProtocolsFilter { From = all.From, To = all.To };
            bySubject.SubjectIds.Add(7002);
            // A subject id alone selects the protocol that carries that subject, here b with 7002.
            Assert.Equal(new[] { k[1] }, Found(FilterMaker.MakeFilterHeadersAndIds(bySubject), k));
        }
    }
}
