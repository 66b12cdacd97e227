/*
 * Runs ECP patient calls that consult the knowledge base reached through Hosts.Kb: adding patients
 * under billing rights, storing and finding them by MIS code and key, building actual
 * prescriptions from stored check logs, merging main data and genetic mutations, writing and
 * renaming through PatWriter, and resolving rs codes to KB ids. Results are checked both in the
 * patient store (Patients.GetPatient, EmcStoresTests.Stored) and in the KB (NameInKb, GetSemantic,
 * Mutations.GetPatientMutations). InKbAndStored creates a patient in the KB, gives it an empty
 * mutation set and stores it, which the UpdateMain tests start from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ECPLib.ClinicalGuide.Models;
using ECPLib.Common.Drugs.Models;
using ECPLib.Common.Patient.Models;
using MongoDB.Driver;
using SMCommonUtils;
using UMKBCoreAPI.Models.Api.Requests.Umkb;
using UMKBCryptography;
using ValteVik.EMC;
using ValteVik.EMC.ECP;
using ValteVik.EMC.ECP.Methods;
using ValteVik.EMC.Modeling;
using Xunit;
using Mutations = Common.Methods.Mutations;
using Patients = ValteVik.EMC.ECP.Methods.Patients.Patients;
using SemanticAlert = UMKBRequests.Models.API.Semantic.Alert;

namespace ValteVik.Tests
{
    /// <summary>
    /// ECP calls that ask the knowledge base, run against its stand-in.
    /// </summary>
    public class EcpKnowledgeJobsTests
    {
        /// <summary>
        /// Converts a calendar day at 12:00 UTC into the Int64 form used for birth dates.
        /// </summary>
        static long Ms(int y, int m, int d) => Converter.DateTimeToInt64(new DateTime(y, m, d, 12, 0, 0, DateTimeKind.Utc));

        /// <summary>
        /// Reads a patient's name from the KB by numeric id; the id must parse as ulong, the call
        /// blocks on .Result, and a missing entry yields null.
        /// </summary>
        internal static string NameInKb(string id) =>
            Hosts.Kb.Umkb.GetNameDB(new RequestKeyLibIds { LongIds = new List<ulong> { ulong.Parse(id) } }).Result.GetValueOrDefault(ulong.Parse(id));

        /// <summary>
        /// Uploads a clinical-guideline record for the patient with ids 10120 and 10121, an empty
        /// checker and one active guideline id put through EncryptLongId; GetActualPreceptAsync
        /// later reports is_collector_available true after guideline 2010404 and false after
        /// 2020404.
        /// </summary>
        static void GuideRecord(string patientId, ulong guideline, Encryptor enc) =>
            CRCGetter.UpLoadProto(CRConverter.SaveCRToProto(patientId, "10120", "10121",
                new AnswerChecker { checker = new Dictionary<string, PersonalizationItem>(), ClinRec = new Dictionary<string, ClinRecNode>() }, ActiveCRs: new List<string> { enc.EncryptLongId(guideline) }));

        /// <summary>
        /// The surname carries surrounding spaces, which the stored fio and name are expected to
        /// lose.
        /// </summary>
        static Patient Zaitsev() => new Patient { lastname = " Зайцев ", firstname = "Олег", patronymic = "Ильич", birthdate = Ms(1985, 6, 15), email = "zaitsev@example.org" };

        [Fact]
        public void AddIsRefusedWithoutRightsThenRegistersUnderTheUsersDoctorAndClinic()
        {
            Hosts.Up();
            // Add is refused with "403" and no patient until Billing.Grant gives the key rights;
            // the second call succeeds with a null alert.
            var refused = Patients.Add("key-j10", null, "ecp", Zaitsev(), 0, 0, "graph", "mod", null, "mail", "cru");
            Assert.Equal(("403", null), (refused.alert.Code, refused.patient));
            Hosts.Kb.Billing.Grant("key-j10", 1);
            var added = Patients.Add("key-j10", null, "ecp", Zaitsev(), 0, 0, "graph", "mod", null, "mail", "cru");
            Assert.Null(added.alert);
            var stored = Patients.GetPatient(added.patient.id);
            // fio is the surname with initials and name follows the MakeName form; the same name
            // is expected in the KB and the EMC store, and level 9113 semantic links lead to 10120
            // and 10121.
            Assert.Equal(("Зайцев О. И.", "Зайцев Олег Ильич|15_06_1985|zaitsev@example.org"), (stored.fio, stored.name));
            Assert.Equal(stored.name, NameInKb(stored.id));
            Assert.Equal(stored.name, EmcStoresTests.Stored(stored.id).name);
            var links = Hosts.Kb.Umkb.GetSemantic(new RequestGetSemantic { LibId = new List<string> { stored.id }, Level = new List<ushort> { 9113 }, Route = 2, Deep = 1 });
            Assert.Equal(new ulong[] { 10120, 10121 }, links.Graph.Select(e => e.IdB).OrderBy(x => x));
        }

        [Fact]
        public void AddRefusesBadRequestsAndUsersWithoutADoctor()
        {
            Hosts.Up();
            // A null key with an empty second argument gives "400"; a key granted 7 rather than 1
            // gets "400" with "AddToEMC: Bad Request" and no patient; AddToEMC called with an
            // empty argument also answers "400".
            Assert.Equal("400", Patients.Add(null, "", "ecp", Zaitsev(), 0, 0, "graph", "mod", null, "mail", "cru").alert.Code);
            Hosts.Kb.Billing.Grant("key-j10b", 7);
            var noDoctor = Patients.Add("key-j10b", null, "ecp", Zaitsev(), 0, 0, "graph", "mod", null, "mail", "cru");
            Assert.Equal(("400", "AddToEMC: Bad Request", null), (noDoctor.alert.Code, noDoctor.alert.Message, noDoctor.patient));
            Assert.Equal("400", Patients.AddToEMC(Zaitsev(), 10902, 10120, 10121, "Петров Петр Петрович", "mod", null, "mail", "", null, "key").alert.Code);
        }

        [Fact]
        public async Task PatientIsStoredAndFoundByMisCodeAndKey()
        {
            Hosts.Up();
            var patient = EcpJobsTests.MakePatient("5121119");
            patient.miscode = "MIS-12";
            // With a key and "idbycode" the record is matched by miscode: the second upsert
            // updates the same patient's phone, the code lookup returns its id and keyid "10905",
            // and KeyId joins that keyid and a code with '_'.
            Assert.Null(Patients.UpSertPatient(patient, "mis-key", "idbycode"));
            var again = EcpJobsTests.MakePatient("5121119");
            (again.miscode, again.phone) = ("MIS-12", "+7 900 000 12 12");
            Assert.Null(Patients.UpSertPatient(again, "mis-key", "idbycode"));
            var found = await Patients.GetPatientAsync("MIS-12", "mis-key", "idbycode");
            Assert.Equal(("5121119", "10905", "+7 900 000 12 12"), (found.id, found.keyid, found.phone));
            Assert.Equal("10905_A7", Patients.KeyId("mis-key", "A7", "idbycode"));
        }

        [Fact]
        public async Task LookupsByCodeRefuseUnknownKeysAndCodes()
        {
            Hosts.Up();
            var patient = EcpJobsTests.MakePatient("5122119");
            patient.miscode = "MIS-12b";
            // An unknown key shows in UpSertPatient's message and makes KeyId and the code lookup
            // throw; a known key with an unstored code gives null.
            Assert.Contains("key not found", Patients.UpSertPatient(patient, "no-such-key", "idbycode").Message);
            Assert.Contains("key not found", Assert.Throws<Exception>(() => Patients.KeyId("no-such-key", "A7", "idbycode")).Message);
            await Assert.ThrowsAsync<Exception>(() => Patients.GetPatientAsync("MIS-12b", "no-such-key", "idbycode"));
            Assert.Null(await Patients.GetPatientAsync("MIS-12b", "mis-key", "idbycode"));
        }

        [Fact]
        public async Task ActualPrescriptionsComeFromStoredCheckLogsEncrypted()
        {
            Hosts.Up();
            using (var enc = new Encryptor("pass-13"))
            {
                // coll is the collection the logs go into and serves as the patient's actualproto
                // key; tag keeps log ids unique between runs.
                string coll = MongoBase.CurrentCollectionName, tag = Guid.NewGuid().ToString("N");
                var live = new CheckLog
                {
                    id = "cl13-live-" + tag, patientid = "5130119", doctor_code = "D-13", clinic_code = "C-13",
                    liquids = new List<Drug> { EcpJobsTests.MakeDrug("701", 5, 10) },
                    drugs = new List<Drug> { EcpJobsTests.MakeDrug("702", 5, -1), EcpJobsTests.MakeDrug("703", null, 30), EcpJobsTests.MakeDrug("704", null, -2) },
                };
                var ended = new CheckLog { id = "cl13-ended-" + tag, patientid = "5130119", drugs = new List<Drug> { EcpJobsTests.MakeDrug("705", null, -3) } };
                MongoBase.CurrentCollection.InsertMany(new[] { live, ended });
                var patient = EcpJobsTests.MakePatient("5130119");
                patient.actualproto = new Dictionary<string, HashSet<string>> { [coll] = new HashSet<string> { live.id, ended.id } };
                Assert.Null(Patients.UpSert(patient));
                GuideRecord("5130119", 2010404, enc);

                // Expected: patient id under the long cipher, "F" reported as "female", disease
                // ids under the big-id cipher. Live liquid 701 has group 5 renumbered to 1, key
                // "Liq_0001", proto_key "k701" and the log's doctor code; finished 702 stays since
                // it shares group 5, as "Drug_0002" in group 1; live ungrouped 703 is "Drug_0003"
                // in group 0; finished ungrouped 704 is dropped, and the fully finished log is
                // pruned from actualproto.
                var res = await Patients.GetActualPreceptAsync("5130119", null, null, enc, "ru", "names", "graph", "idbycode");
                Assert.Equal((5130119ul, "female"), (enc.DecryptLongId(res.patient.id), res.patient.sex));
                Assert.Equal(new uint[] { 4101, 4102 }, res.patient.disease.Select(d => enc.DecryptBigId(d.id)));
                var liquid = Assert.Single(res.liquids);
                Assert.Equal((701u, 7017u, "Liq_0001", (int?)1, "k701", "D-13"), (enc.DecryptBigId(liquid.id), enc.DecryptBigId(liquid.fpid), liquid.key, liquid.group, liquid.proto_key, liquid.doctor_code));
                Assert.Equal(new[] { (702u, "Drug_0002", (int?)1), (703u, "Drug_0003", 0) }, res.drugs.Select(d => (enc.DecryptBigId(d.id), d.key, d.group)));
                Assert.True(res.is_collector_available);
                Assert.Equal(new[] { live.id }, Patients.GetPatient("5130119").actualproto[coll]);
            }
        }

        [Fact]
        public async Task ActualPrescriptionsForUnknownPatientsCodesAndBareGuidelines()
        {
            Hosts.Up();
            using (var enc = new Encryptor("pass-13b"))
            {
                // An id with nothing stored still yields a patient with encrypted id, fio equal to
                // name in MakeName form, no drugs and a null is_collector_available.
                var unknown = await Patients.GetActualPreceptAsync("10119", null, null, enc, "ru", "names", "graph", "idbycode");
                Assert.Equal((10119ul, "Сидоров Иван Ильич|01_02_1980|", "Сидоров Иван Ильич|01_02_1980|"), (enc.DecryptLongId(unknown.patient.id), unknown.patient.fio, unknown.patient.name));
                Assert.Empty(unknown.drugs);
                Assert.Null(unknown.is_collector_available);

                var log = new CheckLog { id = "cl13b-" + Guid.NewGuid().ToString("N"), drugs = new List<Drug> { EcpJobsTests.MakeDrug("706", null, 3) } };
                log.liquids = new List<Drug> { EcpJobsTests.MakeDrug("708", 3, 3), EcpJobsTests.MakeDrug("709", 3, 3) };
                var ended = new CheckLog { id = "cl13b-ended-" + Guid.NewGuid().ToString("N"), drugs = new List<Drug> { EcpJobsTests.MakeDrug("707", null, -3) } };
                MongoBase.CurrentCollection.InsertMany(new[] { log, ended });
                var patient = EcpJobsTests.MakePatient("5170119");
                patient.miscode = "MIS-13";
                patient.actualproto = new Dictionary<string, HashSet<string>> { [MongoBase.CurrentCollectionName] = new HashSet<string> { log.id, ended.id } };
                Assert.Null(Patients.UpSertPatient(patient, "mis-key", "idbycode"));
                GuideRecord("5170119", 2020404, enc);
                // Looked up by miscode and key: live ungrouped 706 is the only drug, liquids 708
                // and 709 sharing group 3 both come back as group 1, and the finished log is
                // pruned again.
                var byCode = await Patients.GetActualPreceptAsync(null, "MIS-13", "mis-key", enc, "ru", "names", "graph", "idbycode");
                Assert.Equal(5170119ul, enc.DecryptLongId(byCode.patient.id));
                Assert.Equal(706u, enc.DecryptBigId(Assert.Single(byCode.drugs).id));
                Assert.Equal(new int?[] { 1, 1 }, byCode.liquids.Select(l => l.group));
                Assert.Equal(new[] { log.id }, Patients.GetPatient("5170119").actualproto[MongoBase.CurrentCollectionName]);
                Assert.False(byCode.is_collector_available);
            }
        }

        static async Task<Patient> InKbAndStored(string lastname, string firstname, List<Mutation> mutations)
        {
            var patient = new Patient { lastname = lastname, firstname = firstname, patronymic = "Петрович", birthdate = Ms(1990, 3, 5), email = "belov@example.org", mutations = mutations };
            // CreatePatient is expected to answer "200" and fill patient.id, which the next two
            // calls use.
            Assert.Equal("200", (await ModelingWorker.CreatePatient(patient, 10902, 10120, 10121, "Петров Петр Петрович")).Alert.Code);
            Assert.Equal("200", Mutations.AddPatientMutations(patient.id, new Dictionary<string, Mutation>()).Alert.Code);
            Assert.Null(Patients.UpSert(patient));
            return patient;
        }

        [Fact]
        public async Task UpdateMainMergesWritesMutationsAndRenamesInTheKb()
        {
            Hosts.Up();
            var patient = await InKbAndStored("Белов", "Илья", null);
            var sent = new List<Mutation> { new Mutation { code = "rs4244285", gene = "CYP2C19", allele1 = "G", allele2 = "a" } };
            // This overload merges surname and phone, sends the mutation to the KB (one entry
            // afterwards), sets genpassport_exist and leaves mutations out of the stored record;
            // the KB name is rebuilt with the new surname.
            Assert.Null(await Patients.UpdateMainAsync(new Patient { id = patient.id, lastname = "Белова", phone = "+7 900 000 14 14", mutations = sent }, "mod", "bellon", "concepts"));
            Assert.Single(Mutations.GetPatientMutations(patient.id).ModelMutations.Mutations);
            var stored = Patients.GetPatient(patient.id);
            Assert.Equal(("Белова", "Илья", "+7 900 000 14 14", true, null), (stored.lastname, stored.firstname, stored.phone, stored.genpassport_exist, stored.mutations));
            Assert.Equal("Белова Илья Петрович|05_03_1990|belov@example.org", NameInKb(patient.id));

            var news = new Dictionary<string, Mutation>
            {
                ["rs9923231"] = new Mutation { code = "rs9923231", gene = "VKORC1", allele1 = "A", newentry = true },
                ["10163"] = new Mutation { code = "rs4244285", allele1 = "T", newentry = false },
            };
            // This overload adds "cl-14" under the given key and the newentry mutation, while
            // entry "10163" keeps alleles A and G although T was sent with newentry false; the
            // lower-case "a" sent earlier is stored as "A".
            Assert.Null(await Patients.UpdateMainAsync(new Patient { id = patient.id, firstname = "Иван" }, "2026_05", "cl-14", "mod", news));
            stored = Patients.GetPatient(patient.id);
            Assert.Equal(("Белова", "Иван", "cl-14"), (stored.lastname, stored.firstname, stored.actualproto["2026_05"].Single()));
            Assert.Equal("Белова Иван Петрович|05_03_1990|belov@example.org", NameInKb(patient.id));
            var all = Mutations.GetPatientMutations(patient.id).ModelMutations.Mutations;
            Assert.Equal((2, "AG", "A"), (all.Count, string.Concat(all["10163"].alleles.OrderBy(a => a)), all["rs9923231"].allele1));
        }

        [Fact]
        public async Task UpdateMainRefusesBadIdsAndCreatesWhatIsNotStored()
        {
            Hosts.Up();
            // A null patient and a non-numeric id are refused with these messages; an unstored
            // numeric id creates a record with genpassport_exist false, and a map with no newentry
            // writes no mutation and leaves the flag false.
            Assert.Equal("Patient is null", (await Patients.UpdateMainAsync(null, "mod", "bellon", "concepts")).Message);
            Assert.Equal("Patient ID is not correct", (await Patients.UpdateMainAsync(new Patient { id = "P-14" }, "2026_05", "cl", "mod")).Message);
            Assert.Null(await Patients.UpdateMainAsync(new Patient { id = "5149119", lastname = "Новый" }, "mod", "bellon", "concepts"));
            Assert.Equal(("Новый", false), (Patients.GetPatient("5149119").lastname, Patients.GetPatient("5149119").genpassport_exist));
            var patient = await InKbAndStored("Серов", "Пётр", null);
            var old = new Dictionary<string, Mutation> { ["rs9923231"] = new Mutation { code = "rs9923231", allele1 = "A" } };
            Assert.Null(await Patients.UpdateMainAsync(new Patient { id = patient.id }, "2026_05", "cl-14b", "mod", old));
            Assert.False(Patients.GetPatient(patient.id).genpassport_exist);
            Assert.Empty(Mutations.GetPatientMutations(patient.id).ModelMutations.Mutations);
        }

        [Fact]
        public void FullWriteModelsAndStoresCreateModOnlyModelsRenameFullDoesBoth()
        {
            Hosts.Up();
            // FullWritePatientV1 answers "200" with the new id, stores the patient with an empty
            // birth-date part in name and the full name as fio, and writes the same name to the
            // KB.
            var full = PatWriter.FullWritePatientV1(new Patient { lastname = "Гусев", firstname = "Иван", patronymic = "Олегович", email = "gusev@example.org" },
                10902, 10120, 10121, "Петров Петр Петрович", null, "mod", out var written);
            Assert.Equal(("200", written.id), (full.alert.code, full.patId));
            Assert.Equal(("Гусев Иван Олегович||gusev@example.org", "Гусев Иван Олегович"), (EmcStoresTests.Stored(written.id).name, EmcStoresTests.Stored(written.id).fio));
            Assert.Equal(written.name, NameInKb(written.id));

            // CreatePatientMod writes only to the KB; the EMC store has no record.
            var mod = PatWriter.CreatePatientMod(new Patient { lastname = "Рябов", firstname = "Лев", patronymic = "Ильич" }, 10902, null, null, "Новиков Н. Н.", null, "mod", "url", out var modelled);
            Assert.Equal(("200", modelled.id), (mod.alert.code, mod.patId));
            Assert.Equal("Рябов Лев Ильич||", NameInKb(mod.patId));
            Assert.Null(EmcStoresTests.Stored(mod.patId));

            written.name = "Гусев-Ивин Иван Олегович||gusev@example.org";
            // RenamePatientFull returns a SemanticAlert with code 200 and the id as message, and
            // the new name reaches both the KB and the store.
            var renamed = PatWriter.RenamePatientFull(written, "mod", null);
            Assert.Equal((200, written.id), (((SemanticAlert)renamed).code, ((SemanticAlert)renamed).message));
            Assert.Equal(written.name, NameInKb(written.id));
            Assert.Equal(written.name, EmcStoresTests.Stored(written.id).name);
        }

        [Fact]
        public void RenameFullRefusesBadAndUnknownIdsWithoutWriting()
        {
            Hosts.Up();
            // A non-numeric id and a numeric id unknown to the KB both give code 400 and write
            // nothing to the store.
            Assert.Equal(400, ((SemanticAlert)PatWriter.RenamePatientFull(new Patient { id = "P-15", name = "X" }, "mod", null)).code);
            Assert.Null(EmcStoresTests.Stored("P-15"));
            Assert.Equal(400, ((SemanticAlert)PatWriter.RenamePatientFull(new Patient { id = "99980119", name = "X" }, "mod", null)).code);
            Assert.Null(EmcStoresTests.Stored("99980119"));
        }

        [Fact]
        public async Task GetIdOfRSFindsMutationAndGeneIdsInTheKb()
        {
            Hosts.Up();
            // The two rs4244285 entries merge into one keyed by KB id "10163", with alleles from
            // allele1, allele2 and alleles upper-cased into A, G, T; genes resolve to idgene
            // "10161" and "20161", and reference is kept.
            var res = await Mutations.GetIdOfRSAsync(new List<Mutation>
            {
                new Mutation { code = "rs4244285", gene = "CYP2C19", allele1 = "g", allele2 = "A" },
                new Mutation { code = "rs4244285", alleles = new HashSet<string> { "t" } },
                new Mutation { code = "rs9923231", gene = "VKORC1", allele1 = "A", reference = "G" },
            }, "bellon", "concepts");
            Assert.Equal("200", res.Alert.Code);
            var found = res.ModelMutations.Mutations;
            Assert.Equal(new[] { "10163", "20163" }, found.Keys.OrderBy(k => k));
            Assert.Equal(("rs4244285", "CYP2C19", "10161"), (found["10163"].code, found["10163"].gene, found["10163"].idgene));
            Assert.Equal(new[] { "A", "G", "T" }, found["10163"].alleles.OrderBy(a => a));
            Assert.Equal(("20161", "G"), (found["20163"].idgene, found["20163"].reference));
        }

        [Fact]
        public void GetIdOfRSSkipsWhatTheKbDoesNotKnow()
        {
            Hosts.Up();
            // Empty input gives "200" with null ModelMutations, while null entries and entries
            // with neither code nor gene give an empty map.
            var none = Mutations.GetIdOfRS(new List<Mutation>(), "bellon", "concepts");
            Assert.Equal(("200", null), (none.Alert.Code, none.ModelMutations));
            Assert.Empty(Mutations.GetIdOfRS(new List<Mutation> { null, new Mutation { allele1 = "A" } }, "bellon", "concepts").ModelMutations.Mutations);
            var geneOnly = new Mutation { gene = "VKORC1", allele1 = "A" };
            var res = Mutations.GetIdOfRS(new List<Mutation>
            {
                geneOnly,
                new Mutation { code = "rs0000001", gene = "CYP2C19" },
                new Mutation { code = "rs4244285", gene = "-no_gene-" },
                new Mutation { code = "rs9923231", gene = "XYZ1" },
            }, "bellon", "concepts").ModelMutations.Mutations;
            // The gene-only mutation has its code set to the gene name in place; the unknown rs
            // code is skipped, and the result holds keys 10163 and 20163, both with null idgene.
            Assert.Equal("VKORC1", geneOnly.code);
            Assert.Equal(new[] { "10163", "20163" }, res.Keys.OrderBy(k => k));
            Assert.Equal((null, null), (res["10163"].idgene, res["20163"].idgene));
        }
    }
}
