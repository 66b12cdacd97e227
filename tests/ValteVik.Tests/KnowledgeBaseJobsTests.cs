/*
 * Tests the calls that read the knowledge base: locale dictionary lookups, drug-text parsing,
 * generic-name lookup, concept and diagnosis matching, patient, doctor and clinic creation, and
 * free-text protocol storage. Each test calls Hosts.Up first and then checks results against fixed
 * ids and names held in the knowledge file. Ids cross the API in encrypted form, so every test
 * encrypts the ids it sends and decrypts the ids it gets back with the one shared Encryptor. Some
 * tests create records, and later lookups in the same test read those records back to check them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ECPLib.Common.General.Models;
using ECPLib.Common.Patient.Models;
using MongoDB.Driver;
using UMKBCoreAPI.Models.Api.Requests.Umkb;
using UMKBCryptography;
using ValteVik.EMC;
using ValteVik.EMC.ClassLib.CachMethods;
using ValteVik.EMC.ECP.ECPConstants.Enums;
using ValteVik.EMC.ECP.Methods;
using ValteVik.EMC.Modeling;
using ValteVik.EMC.Models;
using ValteVik.EMC.Requests;
using Xunit;
using Drug = ECPLib.Common.Drugs.Models.Drug;

namespace ValteVik.Tests
{
    /// <summary>
    /// Calls that rest on the knowledge base, run against the knowledge-base stand-in and its
    /// knowledge file.
    /// </summary>
    public class KnowledgeBaseJobsTests
    {
        /// <summary>
        /// One encryptor is shared by all tests, because an id encrypted by one instance has to be
        /// decrypted with the same key; mixing instances would make the id comparisons fail.
        /// </summary>
        private static readonly Encryptor Enc = new Encryptor("kb-tests");

        [Fact]
        public void LocaleInitLoadsDictionariesAndScheduleTemplates()
        {
            Hosts.Up();
            // LocaleInit returns null when it succeeds, and the lookups below read the
            // dictionaries and templates it loads, so it has to run first.
            Assert.Null(Cache.LocaleInit("RU", "graph", "names"));
            // Each lookup works in both directions, id to name and name to id, and takes the
            // language code as its last argument.
            Assert.Equal("таблетки", Cache.GetLF(690000948, "ru").value);
            Assert.Equal(690001089u, Cache.GetLF("раствор для приема внутрь", "ru").value);
            Assert.Equal("внутрь", Cache.GetDrugMethods(260000080, "ru").value);
            Assert.Equal(260000209u, Cache.GetDrugMethods("ежедневно", "ru").value);
            var unit = Cache.GetUnit(112, "ru");
            Assert.Equal(("миллиграмм", "мг"), (unit.value, unit.valueshort));
            Assert.Equal(42u, Cache.GetUnit("мг/кг", "ru").value);
            Assert.Equal("Превышена максимальная суточная доза", Cache.GetMess(2, "ru").value);
            // An unknown id gives an alert with code "404" instead of throwing, and the same
            // applies to messages.
            Assert.Equal("404", Cache.GetLF(690000947, "ru").alert.Code);
            Assert.Equal("404", Cache.GetMess(907, "ru").alert.Code);
            // DurationExcept holds exactly these two ids and nothing else.
            Assert.Equal(new HashSet<uint> { 260001919, 260001920 }, Cache.DurationExcept);
            // The frequency template is chosen by a string id and filled with a count: for a count
            // of 3 it gives type "times", unit "77" and value 3.0.
            var freq = Cache.GetTableXFreq("260002118", 3, Enc, "ru");
            Assert.Equal(("times", "77", 3.0), (freq.type, freq.unit_1, freq.value_1));
            // The duration template fills in the count the same way: for 2 it gives unit "345" and
            // value 2.0.
            var duration = Cache.GetTableXDuration("260002109", 2, Enc);
            Assert.Equal(("345", 2.0), (duration.unit_1, duration.value_1));
            // The frequency id has a frequency template but no duration template.
            Assert.False(Cache.ContainsXDuration(260002118));
        }

        [Fact]
        public void ParseDragsReadsTwoDrugsWithDosesFrequenciesAndDurations()
        {
            Hosts.Up();
            // Each input text can hold several drugs separated by ";", and ids in the result come
            // back encrypted with the given encryptor.
            var res = Utils.ParseDrags(new Utils.ParseRequest
            {
                texts = new List<string> { "Нурофен таблетки 200 мг внутрь 3 раза в день 5 дней; Аспирин 500 мг 2 раза в день 10 дней натощак", "ничего" }
            }, Enc, "parser", "concepts", "names");
            Assert.Equal("200", res.alert.Code);
            // Three entries: the first text gives two drugs, and the text with no drug in it still
            // takes a slot, which holds null.
            Assert.Equal(3, res.drugs.Count);
            var (a, b) = (res.drugs[0], res.drugs[1]);
            Assert.Null(res.drugs[2]);
            Assert.Equal(("Нурофен", "TN", 520000101u), (a.name, a.type, Enc.DecryptBigId(a.id)));
            Assert.Equal((690000948u, 260000080u), (Enc.DecryptBigId(a.dosage.form), Enc.DecryptBigId(a.dosage.method)));
            // The dose 200 keeps its unit id "112", and calc.countBaseUnit carries "168" for the
            // same drug.
            Assert.Equal((200.0, "112", "168"), (a.dosage.value.Single(), a.dosage.dosage[0].id_1, a.calc.countBaseUnit));
            // The phrase "3 раза в день" maps to the same frequency id and to an interval with x =
            // 3 and timesx "77", the values the template produced for a count of 3 in the cache
            // test.
            Assert.Equal(("3 раза в день", 260002118u, 3, "77"), (a.freq, Enc.DecryptBigId(a.freq_id), a.schedule.interval[0].x, a.schedule.interval[0].timesx));
            Assert.Equal(("5 дней", 800000005u), (a.duration, Enc.DecryptBigId(a.duration_id)));
            Assert.Equal(("Аспирин", 500.0, "2 раза в день"), (b.name, b.dosage.value.Single(), b.freq));
            // Text that is not dose, frequency or duration, such as "натощак", ends up in
            // specials.
            Assert.Equal(("10 дней", "натощак"), (b.duration, b.specials));
            // names and shortnames are keyed by unit id and also by the encrypted form id, so the
            // dosage form resolves through a.dosage.form without decrypting it.
            Assert.Equal(("миллиграмм", "мг", "таблетки"), (res.names["112"], res.shortnames["112"], res.names[a.dosage.form]));
        }

        [Fact]
        public async Task GetMnnFollowsTradeNameToSubstanceToGenericName()
        {
            Hosts.Up();
            var ids = new List<uint> { 520000101, 620000203, 690000948 };
            // Ids go in encrypted, and the result map is keyed by the same encrypted input ids.
            var res = await Utils.GetMNNAsync(new Utils.IdsList { ids = ids.Select(Enc.EncryptBigId).ToList() }, Enc, "graph");
            Assert.Equal("200", res.alert.Code);
            // A trade-name id resolves through its substance to the generic id and name.
            Assert.Equal((620000301u, "Ibuprofenum"), (Enc.DecryptBigId(res.mnn[Enc.EncryptBigId(520000101)].id), res.mnn[Enc.EncryptBigId(520000101)].name));
            Assert.Equal("Paracetamolum", res.mnn[Enc.EncryptBigId(620000203)].name);
            // An id with no generic name (here a dosage form) maps to itself and its own name.
            Assert.Equal((690000948u, "таблетки"), (Enc.DecryptBigId(res.mnn[Enc.EncryptBigId(690000948)].id), res.mnn[Enc.EncryptBigId(690000948)].name));
            // A single id that cannot be decrypted fails the whole call with "500" and an empty
            // map.
            var bad = await Utils.GetMNNAsync(new Utils.IdsList { ids = new List<string> { "not-an-id" } }, Enc, "graph");
            Assert.Equal(("500", 0), (bad.alert.Code, bad.mnn.Count));
        }

        [Fact]
        public void FormalizationFindsConceptsByNameAndDecryptsGivenIds()
        {
            Hosts.Up();
            var concepts = new List<Concept> { new Concept { name = "гипертензия" }, new Concept { id = Enc.EncryptBigId(250000102) }, new Concept { name = "подагра" } };
            // Concepts that carry only a name are looked up by that name, and concepts that carry
            // an encrypted id get that id decrypted.
            var res = ConceptsFormalization.Formalization(concepts, new List<ushort> { 61, 25 }, "d", TypeId.BigId, Enc, "ru", "concepts");
            Assert.Null(res.alert);
            // Keys are the prefix, an underscore and the input position, so results stay in input
            // order even when a name is not found.
            Assert.Equal(new[] { "d_0", "d_1", "d_2" }, res.concepts.Select(c => c.key));
            // id and name come from the knowledge base, while namesearch keeps the text that was
            // searched.
            Assert.Equal(("610000110", "Эссенциальная гипертензия", "гипертензия"), (res.concepts[0].id, res.concepts[0].name, res.concepts[0].namesearch));
            // A name with no match stays in the list with a null id.
            Assert.Equal(("250000102", null), (res.concepts[1].id, res.concepts[2].id));

            var drugs = new List<Drug> { new Drug { name = "Нурофен" }, new Drug { name = "ибупрофен" }, new Drug { name = "неизвестное" } };
            // Unlike Formalization, this call drops drugs it cannot find, so only two of the three
            // inputs come back, in input order, each with its type and level.
            var found = ConceptsFormalization.FormalizationDrug(drugs, new List<ushort> { 62, 52 }, "drug", TypeId.UlongId, Enc, "ru", "concepts");
            Assert.Equal(new[] { ("1010052", "TN", 240u), ("2010062", "DV", 241u) }, found.concepts.Select(d => (d.id, d.type, d.level)));
        }

        [Fact]
        public void PatientNZFormalizationSplitsKnownAndUnknownDiagnoses()
        {
            Hosts.Up();
            var patient = new Patient
            {
                disease = new List<Concept> { new Concept { name = "Артериальная гипертензия" }, new Concept { name = "Болезнь Х" } },
                co_disease = new List<Concept> { new Concept { name = "сахарный диабет 2 типа" }, new Concept { name = "болезнь х" } }
            };
            // The patient's lists are changed in place: matched names get an id and type, and
            // unmatched names are taken out of the lists and reported in undefined.
            var res = Utils.PatientNZFormalization(patient, Enc, "ru", "concepts");
            Assert.Null(res.alert);
            Assert.Equal(("250000101", "Disease"), (patient.disease.Single().id, patient.disease.Single().type));
            Assert.Equal("250000102", patient.co_disease.Single().id);
            // One name appears in both lists with different letter case, yet undefined holds a
            // single entry, and it is the spelling from the disease list.
            Assert.Equal("Болезнь Х", res.undefined.Single().name);
        }

        [Fact]
        public async Task ModelingWorkerCreatesRenamesPatientsAndEditsDoctors()
        {
            Hosts.Up();
            // birthdate is in milliseconds since the Unix epoch: 86400000 is one day, so the
            // stored name shows 02_01_1970.
            var patient = new Patient { lastname = "Котов", firstname = "Олег", patronymic = "Ильич", birthdate = 86400000, email = "kotov@example.org" };
            var created = await ModelingWorker.CreatePatient(patient, 10902, 10120, 10121, "Петров Петр Петрович");
            Assert.Equal("200", created.Alert.Code);
            // CreatePatient writes the new id back into the passed patient; the id ends in "0119".
            Assert.EndsWith("0119", patient.id);
            // The stored name is the full name, the birth date as dd_MM_yyyy and the email, joined
            // with "|".
            Assert.Equal("Котов Олег Ильич|02_01_1970|kotov@example.org", EcpKnowledgeJobsTests.NameInKb(patient.id));

            patient.lastname = "Котова";
            // Renaming rebuilds the stored name from the changed fields and keeps the date and
            // email parts.
            Assert.Equal("200", (await ModelingWorker.RenamePatient(patient, 3)).Alert.Code);
            Assert.Equal("Котова Олег Ильич|02_01_1970|kotov@example.org", EcpKnowledgeJobsTests.NameInKb(patient.id));

            var edited = ModelingWorker.EditDoc(new DoctorModel { id = "1", fio = "Петров П. П.", emails = new List<string> { "petrov@example.org" } }, 3);
            Assert.Equal("200", edited.Alert.Code);
        }

        [Fact]
        public async Task ModelingWorkerRejectsUnknownObjects()
        {
            Hosts.Up();
            // Renaming a patient id that has no record gives "400".
            var renamed = await ModelingWorker.RenamePatient(new Patient { id = "9990119", lastname = "Нет" }, 0);
            Assert.Equal("400", renamed.Alert.Code);
            // A numeric doctor id with no record gives "500", while a non-numeric id is turned
            // away earlier with "400".
            Assert.Equal("500", ModelingWorker.EditDoc(new DoctorModel { id = "999", fio = "Нет" }, null).Alert.Code);
            Assert.Equal("400", ModelingWorker.EditDoc(new DoctorModel { id = "x" }, null).Alert.Code);
        }

        [Fact]
        public async Task CreatePatientWithoutDoctorCreatesANamedDoctorOfTheUser()
        {
            Hosts.Up();
            var patient = new Patient { lastname = "Лисин", firstname = "Яков", patronymic = "Ильич" };
            // With 0 and null in place of the doctor ids, a new doctor is created under the user
            // and named by the last argument.
            Assert.Equal("200", (await ModelingWorker.CreatePatient(patient, 10902, 0, null, "Новиков Н. Н.")).Alert.Code);
            // Reads the links one step out from the user to find the created doctor.
            var graph = Hosts.Kb.Umkb.GetSemantic(new RequestGetSemantic
            {
                LibId = new List<string> { "10902" }, Level = new List<ushort> { 9112 }, Lib = new List<ushort> { 902 }, Route = 1, Deep = 1, SelectLevelB = new HashSet<ushort> { 952 }
            });
            // Edge targets are turned into names through the Names map of the response, keyed by
            // the uint IdB.
            Assert.Contains("Новиков Н. Н.", graph.Graph.Select(e => graph.Names.GetValueOrDefault((uint)e.IdB)));
        }

        [Fact]
        public void CreateMisCreatesClinicDoctorAndPatientLinkedTogether()
        {
            Hosts.Up();
            // CreateMIS returns full ids that NameInKb reads directly, and it makes the clinic,
            // doctor and patient in one call.
            var mis = ModelingWorker.CreateMIS(new CrObj
            {
                userid = "10902", clinicsCode = "CL-2", clinicsName = "Клиника 2", creatorsCode = "DR-2", creatorsName = "Смирнова Анна", code = "P-2", name = "Пациент 2"
            });
            Assert.Equal("200", mis.Alert.Code);
            Assert.Equal(("Клиника 2", "Смирнова Анна", "Пациент 2"),
                (EcpKnowledgeJobsTests.NameInKb(mis.Result.clinic), EcpKnowledgeJobsTests.NameInKb(mis.Result.creator), EcpKnowledgeJobsTests.NameInKb(mis.Result.id)));

            var mis2 = ModelingWorker.CreateMIS2(new CrObj
            {
                userid = "10902", clinicsCode = "CL-3", clinicsName = "Клиника 3", creatorsCode = "DR-3", creatorsName = "Орлов Олег", code = "P-3", name = "Пациент 3"
            });
            Assert.Equal("200", mis2.Alert.Code);
            // CreateMIS2 returns ids without their type endings, so the test adds "0121", "0120"
            // and "0119" before looking up names.
            Assert.Equal(("Клиника 3", "Орлов Олег", "Пациент 3"),
                (EcpKnowledgeJobsTests.NameInKb(mis2.Result.clinic + "0121"), EcpKnowledgeJobsTests.NameInKb(mis2.Result.creator + "0120"), EcpKnowledgeJobsTests.NameInKb(mis2.Result.id + "0119")));
        }

        [Fact]
        public void CreateMis2WithAnEmptyCreatorCodeCreatesNoDoctor()
        {
            Hosts.Up();
            // An empty creatorsCode creates no doctor, and creator stays null while the call still
            // succeeds.
            var mis = ModelingWorker.CreateMIS2(new CrObj { userid = "10902", clinicsCode = "CL-4", creatorsCode = "", code = "P-4", name = "Пациент 4" });
            Assert.Equal(("200", null), (mis.Alert.Code, mis.Result.creator));
            // Passing an existing clinic id instead of clinicsCode adds the new patient to that
            // clinic.
            var atClinic = ModelingWorker.CreateMIS2(new CrObj { userid = "10902", clinic = mis.Result.clinic + "0121", creatorsCode = "", code = "P-5", name = "Пациент 5" });
            Assert.Equal(("200", null), (atClinic.Alert.Code, atClinic.Result.creator));
            Assert.Equal("Пациент 5", EcpKnowledgeJobsTests.NameInKb(atClinic.Result.id + "0119"));
        }

        [Fact]
        public void CreateMisRefusesBadIdsAndUnknownUsers()
        {
            Hosts.Up();
            // A clinic id of "0" throws ArgumentException instead of returning an alert.
            Assert.Throws<ArgumentException>(() => ModelingWorker.CreateMIS(new CrObj { userid = "10902", clinic = "0", code = "P", creatorsCode = "D" }));
            // An unknown user gives "500", and the message contains "ERROR".
            var unknownUser = ModelingWorker.CreateMIS(new CrObj { userid = "9990902", clinicsCode = "CL", creatorsCode = "DR", code = "P" });
            Assert.Equal("500", unknownUser.Alert.Code);
            Assert.Contains("ERROR", unknownUser.Alert.Message);
            // CreateMIS2 with a non-numeric user id gives "400".
            Assert.Equal("400", ModelingWorker.CreateMIS2(new CrObj { userid = "user" }).Alert.Code);
        }

        [Fact]
        public void WriteProtocolCommonStoresFreeTextsUnderTheirTypes()
        {
            Hosts.Up();
            var writer = new ProtoWriter();
            var known = new EMCFreeProtocolUnit { misId = 1, idInMIS = 11, patientId = 4390119, protocolName = "Осмотр терапевта", text = "Жалоб нет" };
            var numeric = new EMCFreeProtocolUnit { misId = 1, idInMIS = 13, protocolName = "100034", text = "Повторно" };
            // The result is a tuple of stored keys, failed documents and an alert.
            var (keys, failed, alert) = writer.WriteProtocolCommon(new RequestAddDocumentsFree { documents = new List<EMCFreeProtocolUnit> { known, numeric } }, "graph", "concepts");
            // The alert has to be cast to the semantic Alert type to read its numeric code; failed
            // is null when every document is stored.
            Assert.Equal((200, null), (((UMKBRequests.Models.API.Semantic.Alert)alert).code, failed));
            var stored = keys.Select(k => EMC_instanse.MC2PP.CurrentProtoClctn.Find(p => p._id == k).Single()).ToList();
            // A known protocol name resolves to its type id, a numeric name is used as the id
            // itself, and a missing patientId is stored as 0; the text goes under "FreeText".
            Assert.Equal(new[] { (3360081ul, 4390119ul, "Жалоб нет"), (100034ul, 0ul, "Повторно") }, stored.Select(p => (p.id, p.patient, p.GetValue("FreeText"))));

            var unknown = new EMCFreeProtocolUnit { misId = 1, idInMIS = 12, protocolName = "Неизвестный протокол", text = "?" };
            var refused = writer.WriteProtocolCommon(new RequestAddDocumentsFree { documents = new List<EMCFreeProtocolUnit> { unknown } }, "graph", "concepts");
            // A batch that holds only an unknown protocol name stores nothing, and keys is null.
            Assert.Null(refused.keys);
            var again = new EMCFreeProtocolUnit { misId = 1, idInMIS = 14, protocolName = "Осмотр терапевта", text = "Снова" };
            // With TrMode set to false, a batch that holds the unknown name still stores the known
            // document, and keys holds just its key.
            var partly = writer.WriteProtocolCommon(new RequestAddDocumentsFree { documents = new List<EMCFreeProtocolUnit> { unknown, again } }, "graph", "concepts", TrMode: false);
            Assert.Equal("Снова", EMC_instanse.MC2PP.CurrentProtoClctn.Find(p => p._id == partly.keys.Single()).Single().GetValue("FreeText"));
        }
    }
}
