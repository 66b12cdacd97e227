/*
 * Exercises the ECP patient and check-log methods: upserts, partial updates and field merges of
 * stored patients, the repeal rules of Protocols.CheckActualDrugs, reading a stored CheckLog back
 * through a base64 ProtoFTProtocol token with its ids encrypted, and the Encryptor-based ciphers
 * in Cipher, Protocols and Utils. MakePatient and MakeDrug build fixtures that
 * EcpKnowledgeJobsTests also uses. Tests that read or write storage call Hosts.Up first. Patient
 * methods report success with null and failure with an object carrying a Message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ECPLib.Checkup.Models;
using ECPLib.Common.Drugs.Models;
using ECPLib.Common.General.Models;
using ECPLib.Common.Patient.Models;
using SMCommonUtils;
using UMKBCryptography;
using ValteVik.EMC;
using ValteVik.EMC.ECP.Controls;
using ValteVik.EMC.ECP.Methods;
using ValteVik.EMC.ECP.Models;
using Xunit;
using Patients = ValteVik.EMC.ECP.Methods.Patients.Patients;

namespace ValteVik.Tests
{
    public class EcpJobsTests
    {
        /// <summary>
        /// Fixture patient with fixed name parts, sex "F", a birth date in Converter's Int64 form
        /// and two disease concepts whose ids 4101 and 4102 are checked again after cipher round
        /// trips; name, email, miscode and actualproto are left for each test to fill.
        /// </summary>
        internal static Patient MakePatient(string id) => new Patient
        {
            id = id,
            lastname = "Orlova",
            firstname = "Vera",
            patronymic = "Ilyinichna",
            sex = "F",
            birthdate = Converter.DateTimeToInt64(new DateTime(1971, 4, 12)),
            disease = new List<Concept> { new Concept { id = "4101", name = "Hypertension" }, new Concept { id = "4102", name = "Type 2 diabetes" } },
        };

        /// <summary>
        /// Fixture drug: key is "k" + id and fpid is id + "7", so id "401" gives fpid "4017". The
        /// schedule starts twenty days ago and ends finishInDays from DateTime.Now, so a negative
        /// value yields a drug that has already finished.
        /// </summary>
        internal static Drug MakeDrug(string id, int? group, int finishInDays) => new Drug
        {
            id = id,
            key = "k" + id,
            fpid = id + "7",
            group = group,
            schedule = new Schedule { dateStart = Converter.DateTimeToInt64(DateTime.Now.AddDays(-20)), dateFinish = Converter.DateTimeToInt64(DateTime.Now.AddDays(finishInDays)) },
        };

        [Fact]
        public async Task StoresAndPatchesPatientRecords()
        {
            Hosts.Up();
            var first = MakePatient("5110001");
            // The same id is upserted twice; the second copy has a phone but no actualproto, and
            // the test expects the phone to change while the stored protocol set survives.
            first.actualproto = new Dictionary<string, HashSet<string>> { ["2026_01"] = new HashSet<string> { "p1", "p2" } };
            Assert.Null(Patients.UpSert(first));
            var second = MakePatient("5110001");
            second.phone = "+7 900 000 11 22";
            await Patients.UpSertAsync(second);
            var stored = Patients.GetPatient("5110001");
            Assert.Equal("+7 900 000 11 22", stored.phone);
            Assert.Equal(new[] { "p1", "p2" }, stored.actualproto["2026_01"].OrderBy(x => x));

            // A sparse patch: FillFeldsChecked(patch, stored) merges it onto the stored record, so
            // lastname and both diseases remain while email, labparams and co_disease come from
            // the patch.
            var patch = new Patient { email = "vera@example.org", labparams = new List<string> { "hb" }, co_disease = new List<Concept> { new Concept { id = "4103" } } };
            Assert.Null(Patients.UpSertPatient(Patients.FillFeldsChecked(patch, stored)));
            // ClearProtocolsAsync removes the listed ids from each key's set: taking "p1" from
            // {"p1", "p2"} leaves {"p2"}.
            Assert.Null(await Patients.ClearProtocolsAsync("5110001", new Dictionary<string, HashSet<string>> { ["2026_01"] = new HashSet<string> { "p1" } }));
            Assert.Null(Patients.UpdateGenpassportExist("5110001", true));
            stored = Patients.GetPatient("5110001");
            Assert.Equal(new[] { "p2" }, stored.actualproto["2026_01"]);
            Assert.True(stored.genpassport_exist);
            Assert.Equal("vera@example.org", stored.email);
            Assert.Equal("Orlova", stored.lastname);
            Assert.Equal(2, stored.disease.Count);
            Assert.Equal("4103", stored.co_disease.Single().id);

            // Unlike ClearProtocolsAsync, UpdatePatientPrescriptsAsync replaces the whole map, so
            // only the newly given key remains.
            Assert.Null(await Patients.UpdatePatientPrescriptsAsync("5110001", new Dictionary<string, HashSet<string>> { ["2026_02"] = new HashSet<string> { "p3" } }));
            Assert.Equal(new[] { "2026_02" }, Patients.GetPatient("5110001").actualproto.Keys);
        }

        [Fact]
        public async Task LooksPatientsUpByIdAndByIds()
        {
            Hosts.Up();
            Assert.Null(Patients.UpSert(MakePatient("5120001")));
            var other = MakePatient("5120002");
            other.name = "Orlov Ivan";
            other.email = "ivan@example.org";
            Assert.Null(Patients.UpSert(other));
            Assert.Equal("Orlova", Patients.GetPatient("5120001").lastname);
            Assert.Equal(2, (await Patients.GetPatientAsync("5120001")).disease.Count);
            // The unknown id "5129999" is simply absent from patients, and the alert code stays
            // "200".
            var found = await Patients.GetPatientAsync(new[] { "5120001", "5120002", "5129999" });
            Assert.Equal("200", found.alert.Code);
            Assert.Equal(new[] { "5120001", "5120002" }, found.patients.Select(p => p.id).OrderBy(x => x));
            Assert.Equal("ivan@example.org", found.patients.Single(p => p.id == "5120002").email);
        }

        [Fact]
        public void CheckActualDrugsRepealsWhatHasEnded()
        {
            // Trace: liquid 300 (group 1, finished) and drug 301 (group 1, thirty days left) are
            // both expected repealed; ungrouped 302 (finished) is repealed and 303 (five days
            // left) is not, so the log is not. The log is marked in place and returned as the same
            // instance.
            var log = new CheckLog
            {
                id = "cl-23",
                liquids = new List<Drug> { MakeDrug("300", 1, -1) },
                drugs = new List<Drug> { MakeDrug("301", 1, 30), MakeDrug("302", null, -2), MakeDrug("303", null, 5) },
            };
            var checkd = Protocols.CheckActualDrugs(log);
            Assert.Same(log, checkd);
            Assert.True(checkd.liquids[0].repeal);
            Assert.Equal(new[] { true, true, false }, checkd.drugs.Select(d => d.repeal));
            Assert.False(checkd.repeal);
        }

        [Fact]
        public void StoresACheckLogAndReadsItBackByItsToken()
        {
            Hosts.Up();
            var log = new CheckLog
            {
                id = "cl-24-" + Guid.NewGuid().ToString("N"),
                patientid = "5240001",
                patient = MakePatient("5240001"),
                drugs = new List<Drug> { MakeDrug("401", null, 10) },
                warnings = new List<Warning> { new Warning { id = "77", subjects = new List<WarningSubject> { new WarningSubject { drugkey = "401", subjectid = "88" } } } },
                names = new Dictionary<string, string> { ["401"] = "Metformin" },
                description = new Dictionary<string, List<string>> { ["401"] = new List<string> { "12", "text" } },
            };
            MongoBase.CurrentCollection.InsertOne(log);
            // The token is a serialized FTProtocol carrying the current time and the log's id as
            // bsonid, then base64; Protocols.Deserialize reads the same bsonid back.
            var token = Convert.ToBase64String(ProtoFTProtocol.Serialize(new ProtoFTProtocol.FTProtocol { datetime = Converter.GetNowInt64(), bsonid = log.id }));

            // Drug id and fpid, warning id and subject id come back encrypted and decrypt with
            // DecryptBigId; dictionary keys become encrypted ids while name values stay plain, and
            // in description the numeric entry is encrypted and the text kept.
            var back = Protocols.GetFromChiper(token, "pass-24");
            using (var enc = new Encryptor("pass-24"))
            {
                Assert.Equal(401u, enc.DecryptBigId(back.drugs[0].id));
                Assert.Equal(4017u, enc.DecryptBigId(back.drugs[0].fpid));
                Assert.Equal(77u, enc.DecryptBigId(back.warnings[0].id));
                Assert.Equal(88u, enc.DecryptBigId(back.warnings[0].subjects[0].subjectid));
                Assert.Equal("Metformin", back.names[enc.EncryptBigId(401)]);
                Assert.Equal(new[] { enc.EncryptBigId(12), "text" }, back.description[enc.EncryptBigId(401)]);
                // A well-formed token naming no stored log, and the same bytes with the last three
                // cut off, both give null.
                var tokenBytes = ProtoFTProtocol.Serialize(new ProtoFTProtocol.FTProtocol { datetime = Converter.GetNowInt64(), bsonid = "cl-24-none" });
                Assert.Null(Protocols.GetFromChiper(Convert.ToBase64String(tokenBytes), "pass-24"));
                Assert.Null(Protocols.GetFromChiper(Convert.ToBase64String(tokenBytes[..^3]), "pass-24"));
                Assert.Equal(new uint[] { 4101, 4102 }, back.patient.disease.Select(d => enc.DecryptBigId(d.id)));
                Assert.Equal(log.id, Protocols.Deserialize(token).bsonid);

                // Get with a null second argument and GetMany return plain ids; GetMany drops the
                // unknown "none", and Encrypt applies to a loaded log the id encryption
                // GetFromChiper does.
                Assert.Equal("401", Protocols.Get(log.id, null).drugs[0].id);
                var many = Protocols.GetMany(new List<string> { log.id, "none" }, "");
                Assert.Equal("5240001", many.Single().patientid);
                var set = Protocols.Encrypt(many[0], enc);
                Assert.Equal(401u, enc.DecryptBigId(set.drugs[0].id));
                Assert.Equal("Metformin", set.names[enc.EncryptBigId(401)]);
            }
        }

        [Fact]
        public void CipherRoundTripsPatientAndDrugIds()
        {
            using (var enc = new Encryptor("pass-25"))
            {
                // The numeric patient id goes through the long cipher, so DecryptLongId restores
                // 5250001; DecryptPatient turns patient and disease ids back into plain strings.
                var patient = Cipher.EncryptPatient(MakePatient("5250001"), enc);
                Assert.Equal(5250001ul, enc.DecryptLongId(patient.id));
                var back = Cipher.DecryptPatient(patient, enc);
                Assert.Equal("5250001", back.id);
                Assert.Equal(new[] { "4101", "4102" }, back.disease.Select(d => d.id));

                var drug = MakeDrug("501", 2, 3);
                drug.mnnid = "502";
                drug.freq_id = "503";
                drug.dosage = new FDosage { form = "504", method = "505", pack = new Pack { id = "506" } };
                drug.schedule.finishAlternate = "507";
                // "507" round-trips like the other seven ids, while the text "until recovery"
                // comes back unchanged.
                var untilWell = MakeDrug("508", null, 3);
                untilWell.schedule.finishAlternate = "until recovery";
                var drugs = Cipher.EncryptDrags(new List<Drug> { drug, untilWell }, enc);
                Assert.Equal(501u, enc.DecryptBigId(drugs[0].id));
                var plain = Cipher.DecryptDrags(drugs, enc);
                Assert.Equal(new[] { "501", "5017", "502", "503", "504", "505", "506", "507" },
                    new[] { plain[0].id, plain[0].fpid, plain[0].mnnid, plain[0].freq_id, plain[0].dosage.form, plain[0].dosage.method, plain[0].dosage.pack.id, plain[0].schedule.finishAlternate });
                Assert.Equal("until recovery", plain[1].schedule.finishAlternate);
            }
        }

        [Fact]
        public void PrescriptionHelpers()
        {
            // Several spellings such as "Woman" and "M" map to "female" or "male"; anything
            // unknown gives null.
            Assert.Equal("female", Utils.PatientSex("Woman"));
            Assert.Equal("male", Utils.PatientSex("M"));
            Assert.Null(Utils.PatientSex("unknown"));
            var start = new DateTime(2026, 1, 31, 14, 30, 0);
            // Both forms are expected to end at the last millisecond of a day (23:59:59.999); unit
            // 5 is not handled and gives null.
            Assert.Equal(new DateTime(2026, 2, 7, 23, 59, 59, 999), Utils.GetDateEnd(start, new TableValueItem { value = 7, unit = 77 }));
            Assert.Equal(new DateTime(2026, 2, 28, 23, 59, 59, 999), Utils.GetDateEnd(start, 1, 345));
            Assert.Null(Utils.GetDateEnd(start, 1, 5));
            var intervals = Utils.Converting(new List<ValteVik.EMC.ECP.Models.MIS.ScheduleItem> { new ValteVik.EMC.ECP.Models.MIS.ScheduleItem { type = "day", unit_1 = "times", value_1 = 3 } });
            Assert.Equal(("day", "times", 3), (intervals[0].type, intervals[0].timesx, intervals[0].x));
            Assert.Equal("TN", Utils.DrugType("tn"));
            Assert.Null(Utils.DrugType("xx"));
            var sets = new Dictionary<string, HashSet<string>> { ["a"] = new HashSet<string> { "1", "2" }, ["b"] = new HashSet<string> { "2", "3" } };
            // The dictionary overload returns the key whose set equals the given one regardless of
            // order; the list overload returns false for {"1"}, a mere subset of the first set.
            Assert.Equal("b", Utils.CheckExactMatchDrug(sets, new HashSet<string> { "3", "2" }));
            Assert.False(Utils.CheckExactMatchDrug(sets.Values.ToList(), new HashSet<string> { "1" }));
            // ClearingNames is expected to drop the tags, the &quot; entity and the "!", leaving
            // name and dose, whereas HtmlDecode turns &amp; back into "&".
            Assert.Equal("Aspirin 500 mg", Utils.ClearingNames("<b>Aspirin</b>&quot; 500 mg!"));
            Assert.Equal("A & B", Utils.HtmlDecode("A &amp; B"));
            using (var enc = new Encryptor("pass-32"))
            {
                // CautionText returns the InterfaceMessages text for the index, with the index
                // encrypted as id; an index not in the map gives null.
                var caution = Utils.CautionText(new InternalLogicData { InterfaceMessages = { [9] = "Take with food" }, Service = enc }, 9);
                Assert.Equal((9u, "Take with food"), (enc.DecryptBigId(caution.id), caution.text));
                Assert.Null(Utils.CautionText(new InternalLogicData { Service = enc }, 9));
                // Each drug gets the protocol id, the date key, proto_key copied from its own key
                // ("k601") and the liquid flag.
                var set = Utils.SetProtocol(new List<Drug> { MakeDrug("601", null, 1) }, "2026_03", "proto-1", true);
                Assert.Equal(("proto-1", "2026_03", "k601", true), (set[0].proto, set[0].proto_date, set[0].proto_key, set[0].liquid));
            }
        }

        [Fact]
        public void MakeNameJoinsNameBirthDateAndEmail()
        {
            // MakeName joins full name, underscore-separated birth date and email with '|' and
            // also stores the result in patient.name, which the next assertion relies on; without
            // a birth date the middle part is empty. The five-argument overload joins its first
            // three arguments in the order passed.
            var patient = MakePatient("5340001");
            patient.email = "vera@example.org";
            Assert.Equal("Orlova Vera Ilyinichna|12_04_1971|vera@example.org", EMCUtils.MakeName(patient));
            Assert.Equal(patient.name, EMCUtils.MakeName(patient));
            patient.birthdate = null;
            Assert.Equal("Orlova Vera Ilyinichna||vera@example.org", EMCUtils.MakeName(patient));
            Assert.Equal("Vera Orlova Ilyinichna|12_04_1971|v@e.org", EMCUtils.MakeName("Vera", "Orlova", "Ilyinichna", new DateTime(1971, 4, 12), "v@e.org"));
        }
        [Fact]
        public async Task PatientRecordRulesAndFaultPaths()
        {
            Hosts.Up();
            // For an id never stored, both update calls still return null and both lookups give
            // null; an empty id array gives an empty patients list.
            Assert.Null(await Patients.UpdatePatientPrescriptsAsync("5190119", new Dictionary<string, HashSet<string>>()));
            Assert.Null(Patients.UpdateGenpassportExist("5190119", true));
            Assert.Null(Patients.GetPatient("5190119"));
            Assert.Null(await Patients.GetPatientAsync("5190119"));
            Assert.Empty((await Patients.GetPatientAsync(new string[0])).patients);
            // A patient without miscode, passed with a key, is refused with a message naming
            // "miscode&key"; UpSertAsync(null) returns an error instead of throwing, while KeyId
            // with an empty key and KeyUlongId with a null one throw.
            Assert.Contains("miscode&key", Patients.UpSertPatient(MakePatient("5190119"), "key", "kb-key").Message);
            Assert.NotNull(await Patients.UpSertAsync(null));
            Assert.Throws<Exception>(() => Patients.KeyId("", "A1", "kb-key"));
            Assert.Throws<Exception>(() => Utils.KeyUlongId(null, 905, "kb-key"));

            var patient = MakePatient("5190219");
            patient.actualproto = new Dictionary<string, HashSet<string>> { ["2026_01"] = new HashSet<string> { "p1" }, ["2026_02"] = new HashSet<string> { "p2" } };
            Assert.Null(Patients.UpSert(patient));
            // A null map is a no-op; removing "p1" empties the first key, which is then dropped
            // altogether, and the key never stored is ignored.
            Assert.Null(await Patients.ClearProtocolsAsync("5190219", null));
            Assert.Null(await Patients.ClearProtocolsAsync("5190219", new Dictionary<string, HashSet<string>> { ["2026_01"] = new HashSet<string> { "p1" }, ["2025_12"] = new HashSet<string> { "p0" } }));
            Assert.Equal(new[] { "2026_02" }, Patients.GetPatient("5190219").actualproto.Keys);

            // Merge rules traced below: lactation takes the source's false, sex comes from the
            // source, labparams become the union, medcard_num is the union with the source winning
            // on "c2", and categories merge per key, where an empty source list leaves the
            // target's "d1".
            var target = new Patient
            {
                lactation = true, labparams = new List<string> { "hb", "alt" },
                medcard_num = new Dictionary<string, string> { ["c1"] = "m1", ["c2"] = "m2" },
                categories = new Dictionary<string, List<string>> { ["risk"] = new List<string> { "r1" }, ["diet"] = new List<string> { "d1" } },
            };
            var source = new Patient
            {
                sex = "male", labparams = new List<string> { "alt", "ast" },
                medcard_num = new Dictionary<string, string> { ["c2"] = "m2b", ["c3"] = "m3" },
                categories = new Dictionary<string, List<string>> { ["risk"] = new List<string> { "r2" }, ["diet"] = new List<string>() },
            };
            var merged = Patients.FillFeldsChecked(source, target);
            Assert.False(merged.lactation);
            Assert.Equal("male", merged.sex);
            Assert.Equal(new[] { "alt", "ast", "hb" }, merged.labparams.OrderBy(x => x));
            Assert.Equal(new[] { "m1", "m2b", "m3" }, merged.medcard_num.OrderBy(x => x.Key).Select(x => x.Value));
            Assert.Equal(new[] { "r1", "r2" }, merged.categories["risk"].OrderBy(x => x));
            Assert.Equal(new[] { "d1" }, merged.categories["diet"]);
        }

        [Fact]
        public void CheckLogAndCipherRulesAndFaultPaths()
        {
            Hosts.Up();
            // An empty log counts as repealed, and so does one whose drugs have all finished,
            // grouped or not; where group 4 holds a live liquid and a finished drug, neither is
            // repealed.
            Assert.True(Protocols.CheckActualDrugs(new CheckLog()).repeal);
            var grouped = Protocols.CheckActualDrugs(new CheckLog { liquids = new List<Drug> { MakeDrug("300", 4, 3) }, drugs = new List<Drug> { MakeDrug("301", 4, -3) } });
            Assert.Equal((false, false, false), (grouped.repeal, grouped.liquids[0].repeal, grouped.drugs[0].repeal));
            Assert.True(Protocols.CheckActualDrugs(new CheckLog { drugs = new List<Drug> { MakeDrug("302", null, -1), MakeDrug("303", 9, -2) } }).repeal);

            // Get for an unknown id and GetMany for an empty id list both give null rather than an
            // empty result.
            Assert.Null(Protocols.Get("no-such-log", null));
            Assert.Null(Protocols.GetMany(new List<string>(), null));

            using (var enc = new Encryptor("pass-faults"))
            {
                // Warnings whose subjects are null or empty keep their ids as given.
                var log = Protocols.Encrypt(new CheckLog { warnings = new List<Warning> { new Warning { id = "5" }, new Warning { id = "-6", subjects = new List<WarningSubject>() } } }, enc);
                Assert.Equal(new[] { "5", "-6" }, log.warnings.Select(w => w.id));
                var dict = new Dictionary<string, string> { ["7"] = "8", ["x"] = "y" };
                // Value leaves the keys as they are, KeyValue encrypts a numeric key and value,
                // and an undefined EcryptPart such as 9 yields null.
                Assert.Equal(new[] { "7", "x" }, Protocols.EncryptDictionary(dict, Protocols.EcryptPart.Value, enc).Keys);
                Assert.Equal(enc.EncryptBigId(8), Protocols.EncryptDictionary(dict, Protocols.EcryptPart.KeyValue, enc)[enc.EncryptBigId(7)]);
                Assert.Null(Protocols.EncryptDictionary(dict, (Protocols.EcryptPart)9, enc));
                // Numeric list items are encrypted and "z" kept, a null value stays null under its
                // plain key "n", and Key encrypts only the key.
                var adict = new ADictionary<string, List<string>> { ["7"] = new List<string> { "8", "z" }, ["n"] = null };
                var aenc = Protocols.EncryptADictionary(adict, Protocols.EcryptPart.KeyValue, enc);
                Assert.Equal(new[] { enc.EncryptBigId(8), "z" }, aenc[enc.EncryptBigId(7)]);
                Assert.Null(aenc["n"]);
                Assert.Equal("8", Protocols.EncryptADictionary(new ADictionary<string, string> { ["7"] = "8" }, Protocols.EcryptPart.Key, enc)[enc.EncryptBigId(7)]);

                Assert.Null(Cipher.EncryptPatient(null, enc));
                Assert.NotNull(Cipher.DecryptPatient(null, enc));
                // With the third argument true, keys are assigned: a numeric disease gets "D1_0"
                // and the allergy "A_0", the disease with id "nine" keeps its id and old key, and
                // "P-1" is left as is.
                var keyed = Cipher.EncryptPatient(new Patient { id = "P-1", disease = new List<Concept> { new Concept { id = "9", key = "old" }, new Concept { id = "nine", key = "old" } }, allergy = new List<Concept> { new Concept { id = "10" } } }, enc, true);
                Assert.Equal(("P-1", "D1_0", "old", "nine", "A_0"), (keyed.id, keyed.disease[0].key, keyed.disease[1].key, keyed.disease[1].id, keyed.allergy[0].key));
                // Null gives an empty list; with true, keys are replaced by position ("drug_0",
                // "drug_1") and a drug without id keeps a null id, while false keeps "k12".
                Assert.Empty(Cipher.EncryptDrags(null, enc));
                Assert.Empty(Cipher.DecryptDrags(new List<Drug>(), enc));
                var drugs = Cipher.EncryptDrags(new List<Drug> { new Drug { key = "mine" }, MakeDrug("11", null, 1) }, enc, true);
                Assert.Equal(new[] { "drug_0", "drug_1" }, drugs.Select(d => d.key));
                Assert.Null(drugs[0].id);
                Assert.Equal("k12", Cipher.EncryptDrags(new List<Drug> { MakeDrug("12", null, 1) }, enc, false)[0].key);
            }
        }
    }
}
