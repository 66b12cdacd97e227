/*
 * Manages patient records in the MongoDB collection reached through MongoBase.DB and builds the
 * patient's current prescription view. Add validates the request and authenticates the caller. It
 * then normalizes the name fields, finds the doctor and clinic through two graph queries and
 * writes the patient through AddToEMC. Finally it stores the returned record with UpSert.
 * GetActualPreceptAsync loads a patient and reads the check logs listed in its actualproto. It
 * keeps only current liquids and drugs, renumbering their keys and groups, and prunes dead logs
 * through ClearProtocolsAsync, which calls UpdatePatientPrescriptsAsync. It also checks collector
 * availability and encrypts the output. Most methods report failures as returned alerts or
 * exceptions rather than throwing; KeyId is the one that throws.
 */
using System;
using ValteVik.EMC.ECP.ECPConstants;
using MongoDB.Bson;
using MongoDB.Driver;
using ECPLib.Common.Patient.Models;
using ECPLib.Common.Drugs.Models;
using ValteVik.EMC.ECP;
using ValteVik.EMC.ECP.Methods;
using Converter = UMKBUtils.Converter;
using UMKBRequests.Models.API.Semantic;
using UMKBUtils;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ValteVik.EMC.ECP.Models;
using ValteVik.EMC.Requests;
using ECPLib.ClinicalGuide.Models;
using UMKBRequests;

namespace Common.Methods
{
    /// <summary>
    /// Класс для работы с пациентами
    /// </summary>
    public static partial class Patients
    {
        /// <summary>
        /// Shared lookup client used by KeyId and the keyed UpSertPatient to turn a key into a
        /// numeric id; this single static instance serves every call.
        /// </summary>
        private static readonly getIdByCode getIdByCode = new getIdByCode();

        /// <summary>
        /// Result of Add and AddToEMC. On failure, alert carries the code and message and patient
        /// is left null. AddToEMC leaves alert null on success, and Add relies on that.
        /// </summary>
        public class PatientAdd
        {
            /// <summary>
            /// Ответ сервера с детализацией
            /// </summary>
            public UMKBRequests.Alert alert { get; set; }
            /// <summary>
            /// Данные пациента
            /// </summary>
            public Patient patient { get; set; }
        }
        /// <summary>
        /// Создание нового пациента
        /// </summary>
        /// <returns>Ответ с данными нового пациента</returns>
        public static Patients.PatientAdd Add(string key, string authkey, string EcpService, Patient patient, ulong doctorId, ulong clinicId, string KeyGraph, string KeyModelingEMC, string KeyPatientInfoForEmail, string KeyRegistrUserByUser)
        {
            // Needs a patient, the service name, and at least one of key or authkey. These checks
            // run before any remote call, so a malformed request returns 400 without network
            // traffic.
            if (patient == null || (string.IsNullOrEmpty(key) && string.IsNullOrEmpty(authkey))
                || string.IsNullOrEmpty(EcpService))
                return new PatientAdd { alert = new UMKBRequests.Alert { code = "400", level = "error", message = "Patients.Add: Bad Request" } };

            try
            {
                var response = new PatientAdd();
                var login = new AuthGetUsertId();
                // Resolves the caller to a user id for the given service. gateway and login are
                // left null, so only key, authkey and application identify the caller.
                var gateway = login.Get(new UMKBRequests.Models.API.Semantic.RequestAuth
                {
                    key = key,
                    authkey = authkey,
                    gateway = null,
                    login = null,
                    application = EcpService
                });
                // Either a non-200 alert or a zero user id stops here. The auth alert is converted
                // to the response alert type and returned with no patient.
                if (gateway.alert.code != 200 || gateway.userid == 0)
                {
                    response.alert = Converter.ToUMKBAlert(gateway.alert);
                    return response;
                }
                // Builds the user's graph id by multiplying by 10000 and adding 902, so user id 17
                // gives 170902. This value is the libid of the first graph query and the ida that
                // its edges are matched against.
                var userid = (ulong)(gateway.userid != null ? gateway.userid : 0) * 10000 + 902;

                // Name parts are trimmed, and null parts become empty strings, so the joins and
                // the [0] indexing below only work on non-null text.
                if (string.IsNullOrEmpty(patient.patronymic)) patient.patronymic = string.Empty;
                else patient.patronymic = patient.patronymic.Trim();
                if (string.IsNullOrEmpty(patient.lastname)) patient.lastname = string.Empty;
                else patient.lastname = patient.lastname.Trim();
                if (string.IsNullOrEmpty(patient.firstname)) patient.firstname = string.Empty;
                else patient.firstname = patient.firstname.Trim();
                // A missing display name is composed from lastname, firstname and patronymic
                // joined by single spaces; lastname "Lee" and firstname "Ann" with no patronymic
                // give "Lee Ann". A name that was given is only trimmed.
                if (string.IsNullOrEmpty(patient.name))
                {
                    if (!string.IsNullOrEmpty(patient.lastname)) patient.name = patient.lastname;
                    if (!string.IsNullOrEmpty(patient.firstname)) patient.name = patient.name + ' ' + patient.firstname;
                    if (!string.IsNullOrEmpty(patient.patronymic)) patient.name = patient.name + ' ' + patient.patronymic;
                }
                else patient.name = patient.name.Trim();

                // A missing fio is the lastname followed by initials of the other parts, so "Lee",
                // "Ann", "Bo" give "Lee A. B.". Without a lastname the first present part is kept
                // whole: "Ann" and "Bo" give "Ann B.".
                if (string.IsNullOrEmpty(patient.fio))
                {
                    if (!string.IsNullOrEmpty(patient.lastname)) patient.fio = patient.lastname;
                    if (!string.IsNullOrEmpty(patient.firstname))
                    {
                        if (string.IsNullOrEmpty(patient.fio)) patient.fio = patient.firstname;
                        else patient.fio += $" {patient.firstname[0]}.";
                    }
                    if (!string.IsNullOrEmpty(patient.patronymic))
                    {
                        if (string.IsNullOrEmpty(patient.fio)) patient.fio = patient.patronymic;
                        else patient.fio += $" {patient.patronymic[0]}.";
                    }
                }
                else patient.fio = patient.fio.Trim();
                // Guarantees a non-null mutation list for the write below and for the
                // genpassport_exist check further down.
                if (patient.mutations == null) patient.mutations = new List<Mutation>();
                var doctorName = string.Empty;

                // The same helper serves both graph queries of this method.
                var helper = new GetSemanticNewBigId();

                // Asks the graph for neighbours of the user at level 9112 in lib 902, keeping only
                // edges whose levelb is 952.
                ResultSemanticNewBigId semanticanswer = helper.Get(new RequestSemantic
                {
                    libid = new List<string> {userid.ToString() },
                    level = new List<ushort> { 9112 },
                    key = KeyGraph,
                    lib = new List<ushort> { 902 },
                    route = 1,
                    deep = 1,
                    binarization = 0,
                    SelectLevelb = new HashSet<ushort> { 952 }
                }, false);

                // A missing graph or a non-200 alert ends the call with that alert.
                if (semanticanswer.graph == null || semanticanswer.alerts.code != 200)
                {
                    response.alert = Converter.ToUMKBAlert(semanticanswer.alerts);
                    return response;
                }
                // Uses the first edge that starts at this user and ends at levelb 952. Without a
                // passed doctorId, that edge's idb becomes the doctor and its name is read from
                // names. With a doctorId given, only that doctor's name is looked up. If no edge
                // matches, doctorName stays empty and AddToEMC answers 400.
                foreach (var grid in semanticanswer.graph)
                {
                    if (grid.ida != userid)
                        continue;
                    if (grid.levelb == 952)
                    {
                        if (doctorId < 1)
                        {
                            doctorId = grid.idb; doctorName = semanticanswer.names[(uint)doctorId];
                          
                        }
                        else { if (semanticanswer.names.ContainsKey((uint)doctorId)) doctorName = semanticanswer.names[(uint)doctorId]; }
                        break;
                    }
                }


                // Without a clinicId, the clinic comes from the doctor's neighbours at level 9113,
                // lib 121, levelb 950, using the first edge that starts at the doctor. If none
                // matches, clinicId stays 0 and is passed on, because AddToEMC does not check it.
                if (clinicId < 1)
                {
                    semanticanswer = helper.Get(new RequestSemantic
                    {
                        libid = new List<string> { doctorId.ToString() },
                        level = new List<ushort> { 9113 },
                        key = KeyGraph,
                        lib = new List<ushort> { 121 },
                        route = 1,
                        deep = 1,
                        binarization = 0,
                        SelectLevelb = new HashSet<ushort> { 950 }
                    }, false);

                    if (semanticanswer.graph == null || semanticanswer.alerts.code != 200)
                    {
                        response.alert = Converter.ToUMKBAlert(semanticanswer.alerts);
                        return response;
                    }

                    foreach (var grid in semanticanswer.graph)
                    {
                        if (grid.ida != doctorId)
                            continue;
                        if (grid.levelb == 950)
                        {
                            clinicId = grid.idb;
                            break;
                        }
                    }
                }

                // mutations is non-null here, so the flag depends only on the list having entries;
                // an empty list leaves genpassport_exist as the caller sent it.
                if (patient.mutations != null && patient.mutations.Count > 0)
                    patient.genpassport_exist = true;

                //Генерация нового uid для пациента и регистрация в ЭМК
                response = AddToEMC(patient, userid, doctorId, clinicId, doctorName, KeyModelingEMC, KeyPatientInfoForEmail, KeyRegistrUserByUser, authkey, key);
                // AddToEMC sets alert only on failure, so a null alert means the write succeeded
                // and response.patient holds the record it produced.
                if (response.alert != null && response.alert.code != "200")
                    return response;

                // The record returned by the EMC write is then stored locally. If storing fails,
                // the patient is removed from the response and a 500 alert carries the exception
                // message.
                Exception ex = UpSert(response.patient);
                if (ex != null)
                {
                    response.patient = null;
                    response.alert = new UMKBRequests.Alert { code = "500", level = "error", message = "Patients.Add: " + ex.Message };
                }
                return response;
            }
            catch (Exception e)
            {
                // Any exception thrown above, including from the remote calls, becomes a 500 alert
                // instead of propagating to the caller.
                return new PatientAdd { alert = new UMKBRequests.Alert { code = "500", level = "error", message = "Patients.Add: " + e.Message } };
            }
        }

        /// <summary>
        /// Rejects with 400 when the name, userid, doctorId or doctorName is missing, when any of
        /// the three service keys is empty, or when both user keys are empty; otherwise calls the
        /// EMC writer.
        /// </summary>
        public static PatientAdd AddToEMC(Patient pat, ulong userid, ulong doctorId, ulong clinicId, string doctorName, string keyModelling, string keyCheckMail, string keyCrUserByUser, string usersAuthKey, string usersKey)
        {
            if (pat == null || string.IsNullOrEmpty(pat.name) || userid == 0 || doctorId == 0)
                return new PatientAdd { alert = new UMKBRequests.Alert { code = "400", level = "error", message = "AddToEMC: Bad Request" } };

            if (string.IsNullOrEmpty(doctorName) || string.IsNullOrEmpty(keyModelling) || string.IsNullOrEmpty(keyCheckMail) || string.IsNullOrEmpty(keyCrUserByUser) ||
                (string.IsNullOrEmpty(usersAuthKey) && string.IsNullOrEmpty(usersKey)))
                return new PatientAdd { alert = new UMKBRequests.Alert { code = "400", level = "error", message = "AddToEMC: Bad Request" } };

            try
            {
                // On a "200" alert, the out parameter fpat, not the input pat, becomes the
                // returned patient.
                var temp = ValteVik.EMC.PatWriter.FullWritePatientV1(pat, userid, doctorId, clinicId, doctorName, null, keyModelling, out Patient fpat);

                var result = new PatientAdd();
                if (temp.alert.code == "200")
                {
                    result.patient = fpat;
                }
                else { result.alert = (UMKBRequests.Alert)temp.alert; }
                return result;
            }
            catch (Exception e)
            {
                return new PatientAdd { alert = new UMKBRequests.Alert { code = "500", level = "error", message = "AddToEMC: " + e.Message } };
            }
        }

        /// <summary>
        /// Inserts the patient, or replaces the stored document with the same id. Returns null on
        /// success or the caught exception, and never throws.
        /// </summary>
        public static Exception UpSert(Patient patient)
        {
            try
            {
                var collection = MongoBase.DB.GetCollection<Patient>(DBConst.Patients_Collection);
                var filter = Builders<Patient>.Filter.Eq("id", patient.id);
                var items = collection.Find(filter).ToList();
                if (items.Count > 0)
                {
                    // Replacement keeps the stored actualproto, so writing a patient here cannot
                    // overwrite the protocol list maintained by ClearProtocolsAsync and
                    // UpdatePatientPrescriptsAsync.
                    patient.actualproto = items[0].actualproto;
                    collection.ReplaceOne(filter, patient);
                }
                else collection.InsertOne(patient);
                return null;
            }
            catch (Exception e)
            {
                return e;
            }
        }

        /// <summary>
        /// Функция асинхронной загрузки пациента на сервер MongoDB
        /// </summary>
        /// <param name="patient">Данные пациента</param>
        public static async Task<Exception> UpSertAsync(Patient patient)
        {
            // Any exception from UpSert is returned as the task result, null on success.
            return await Task.Factory.StartNew(() => UpSert(patient));
        }

        /// <summary>
        /// Удаляет устаревшие проверочные логи из актуальных протоколов пациента.
        /// </summary>
        /// <param name="DiedProtocols">DiedProtocols</param>
        public static async Task<Exception> ClearProtocolsAsync(string PatientId, Dictionary<string, HashSet<string>> DiedProtocols)
        {
            try
            {
                // Does nothing and returns null unless there is a patient id and at least one
                // collection with ids to drop.
                if (DiedProtocols != null && DiedProtocols.Count > 0 && !string.IsNullOrEmpty(PatientId))
                {
                    // The patient is reloaded from the database, so pruning works on the stored
                    // actualproto rather than on a caller's copy.
                    var patient = GetPatient(PatientId);
                    if (patient != null && patient.actualproto != null)
                    {
                        foreach (var pair in DiedProtocols)
                        {
                            if (patient.actualproto.ContainsKey(pair.Key))
                            {
                                // Removes the dropped check-log ids from that collection's set and
                                // deletes the key once the set is empty. With {"c": {"1","2"}},
                                // dropping {"2"} leaves {"1"}, while dropping {"1","2"} removes
                                // "c". Keys that are not present are ignored.
                                patient.actualproto[pair.Key].ExceptWith(pair.Value);
                                if (patient.actualproto[pair.Key].Count == 0)
                                    patient.actualproto.Remove(pair.Key);
                            }
                        }
                        // The whole pruned dictionary replaces the stored field in one update, and
                        // that update's exception, or null, is the result.
                        return await UpdatePatientPrescriptsAsync(PatientId, patient.actualproto);
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                return e;
            }
        }

        /// <summary>
        /// Merges Source into Target, modifying Target in place and returning it. Strings are
        /// copied only when non-empty and nullable values only when non-null, so empty Source
        /// fields leave Target's values as they were.
        /// </summary>
        public static Patient FillFeldsChecked(Patient Source, Patient Target)
        {
            if (Source.birthdate != null)
                Target.birthdate = Source.birthdate;
            if (!string.IsNullOrEmpty(Source.email))
                Target.email = Source.email;
            if (!string.IsNullOrEmpty(Source.fio))
                Target.fio = Source.fio;
            if (!string.IsNullOrEmpty(Source.firstname))
                Target.firstname = Source.firstname;
            if (!string.IsNullOrEmpty(Source.lastname))
                Target.lastname = Source.lastname;
            if (!string.IsNullOrEmpty(Source.patronymic))
                Target.patronymic = Source.patronymic;
            if (!string.IsNullOrEmpty(Source.main_address))
                Target.main_address = Source.main_address;
            if (!string.IsNullOrEmpty(Source.phone))
                Target.phone = Source.phone;
            if (!string.IsNullOrEmpty(Source.policy_num))
                Target.policy_num = Source.policy_num;
            if (!string.IsNullOrEmpty(Source.policy_serial))
                Target.policy_serial = Source.policy_serial;
            if (!string.IsNullOrEmpty(Source.sex))
                Target.sex = Source.sex;
            if (!string.IsNullOrEmpty(Source.snils))
                Target.snils = Source.snils;
           
            // gestation, lactation, alcohol, driving, pregnancy and trimester are copied
            // unconditionally, so Source's values replace Target's even when they hold their
            // defaults.
            Target.gestation = Source.gestation;
            if (Source.growth != null)
                Target.growth = Source.growth;
            // Lab params are unioned without duplicates: Target [a,b] with Source [b,c] gives a, b
            // and c. When Target has none, Source's list instance itself is assigned, so both
            // objects then share it.
            if (Source.labparams != null && Source.labparams.Count > 0)
            {
                if (Target.labparams == null)
                    Target.labparams = Source.labparams;
                else
                {
                    var UniqueParams = new HashSet<string>(Target.labparams);
                    UniqueParams.UnionWith(Source.labparams);
                    Target.labparams = UniqueParams.ToList();
                }
            }
            Target.lactation = Source.lactation;
            // Each medcard_num entry from Source is added to Target or overwrites the same key;
            // Target keys absent from Source are kept.
            if (Source.medcard_num != null && Source.medcard_num.Count > 0)
            {
                if (Target.medcard_num == null || Target.medcard_num.Count == 0)
                    Target.medcard_num = Source.medcard_num;
                else
                {
                    foreach (var item in Source.medcard_num)
                    {
                        if (Target.medcard_num.ContainsKey(item.Key))
                            Target.medcard_num[item.Key] = item.Value;
                        else
                            Target.medcard_num.Add(item.Key, item.Value);
                    }
                }
            }
            // Addresses merge the same way as medcard_num: Source wins per key and other Target
            // keys stay.
            if (Source.addresses != null && Source.addresses.Count > 0)
            {
                if (Target.addresses == null || Target.addresses.Count == 0)
                    Target.addresses = Source.addresses;
                else
                {
                    foreach (var item in Source.addresses)
                    {
                        if (Target.addresses.ContainsKey(item.Key))
                            Target.addresses[item.Key] = item.Value;
                        else
                            Target.addresses.Add(item.Key, item.Value);
                    }
                }
            }
            Target.alcohol = Source.alcohol;
            if (Source.allergy != null)
                Target.allergy = Source.allergy;
            // Categories merge per key. Empty Source lists are skipped, and a missing or empty
            // Target list takes Source's list. Two non-empty lists are unioned, so Target {k:[x]}
            // with Source {k:[x,y]} gives k with x and y.
            if (Source.categories != null && Source.categories.Count > 0)
            {
                if (Target.categories == null || Target.categories.Count == 0)
                    Target.categories = Source.categories;
                else
                {
                    foreach (var item in Source.categories)
                    {
                        if (item.Value == null || item.Value.Count == 0)
                            continue;
                        if (Target.categories.ContainsKey(item.Key))
                        {
                            if (Target.categories[item.Key] == null || Target.categories[item.Key].Count == 0)
                                Target.categories[item.Key] = item.Value;
                            else
                            {
                                var UniqueParams = new HashSet<string>(Target.categories[item.Key]);
                                UniqueParams.UnionWith(item.Value);
                                Target.categories[item.Key] = UniqueParams.ToList();
                            }
                        }
                        else 
                            Target.categories.Add(item.Key, item.Value);
                    }
                }
            }
            if (Source.co_disease != null)
                Target.co_disease = Source.co_disease;
            if (Source.disease != null)
                Target.disease = Source.disease;
            Target.driving = Source.driving;
            Target.pregnancy = Source.pregnancy;
            Target.trimester = Source.trimester;
            if (Source.weight != null)
                Target.weight = Source.weight;
            return Target;
        }
        /// <summary>
        /// Загружает призначения пациента и проверяет их на актуальность
        /// </summary>
        /// <param name="patientId">ID пациента</param>
        /// <param name="code">Код пациента</param>
        /// <param name="key">Кей пациента пациента</param>
        /// <returns>Актуальный протокол с призначениями и данными пациента</returns>
        public static async Task<GetInfoPreparations> GetActualPreceptAsync(string patientId, string code, string key, BigIdCryptography service, string locale, string KeyNameListDB, string KeyGraph, string KeyIdByCode)
        {
            // The response is filled in stages; on the not-found path only patient is set.
            var response = new GetInfoPreparations();

            Patient patient;
            // Without a patientId, the patient is found by code and key; with one, it is found by
            // id and code and key are ignored.
            if (string.IsNullOrEmpty(patientId))
                patient = await GetPatientAsync(code, key, KeyIdByCode);
            else
                patient = GetPatient(patientId);

            // For an unknown patient a stub is returned. If patientId parses as a number, its
            // encrypted form becomes the id, and the name list, when it answers, supplies both fio
            // and name. Errors from that lookup are swallowed so the stub is still returned. No
            // drugs are loaded, and the Cipher step at the end is skipped.
            if (patient == null)
            {
                response.patient = new Patient();
                if (!string.IsNullOrEmpty(patientId) && ulong.TryParse(patientId, out ulong id))
                {
                    response.patient.id = service.EncryptUInt64(id);
                    try
                    {
                        var namedb = UMKBRequests.GetNameListDB.Get(new UMKBRequests.Models.API.Codes.CodesArgs
                        {
                            locale = locale,
                            isForcedDefaultLocale = true,
                            permit = new UMKBRequests.Models.API.Codes.Permit
                            {
                                key = KeyNameListDB
                            },
                            longids = new List<string> { id.ToString() }
                        });
                        if (namedb != null && namedb.result != null && namedb.result.Count > 0)
                            response.patient.fio = response.patient.name = namedb.result.ElementAt(0).Value;
                    }
                    catch 
                    {
                    }
                }
                return response;
            }
            // Sex is normalized through Utils.PatientSex before the patient goes into the
            // response.
            patient.sex = Utils.PatientSex(patient.sex);
            response.patient = patient;
            if (patient.mutations == null)
                patient.mutations = new List<Mutation>();

            // Each actualproto key names a check-log collection in the same database, and its
            // value holds the _id values to load from it.
            var protocols = new Dictionary<string, List<CheckLog>>();
            var group = new HashSet<int>();
            if (patient.actualproto != null && patient.actualproto.Count > 0)
            {
                foreach (var item in patient.actualproto)
                {
                    var temp = MongoBase.DB.GetCollection<CheckLog>(item.Key);
                    if (temp != null)
                    {
                        if(item.Value != null)
                        {
                            // The $in filter selects only the stored ids. Ids no longer in the
                            // collection just yield fewer results, and keys with no hits are left
                            // out of protocols.
                            var filter = new BsonDocument()
                            {
                                { "_id", new BsonDocument("$in", new BsonArray(item.Value)) }
                            };

                            var result = await temp.FindSync(filter).ToListAsync();
                            if (result != null && result.Count > 0)
                            {
                                if (protocols.ContainsKey(item.Key))
                                    protocols[item.Key].AddRange(result);
                                else
                                    protocols.Add(item.Key, result);
                            }
                        }
                    }
                }
            }

            response.liquids = new List<Drug>();

            // counterType numbers liquids only, while counter numbers liquids and drugs together.
            // Both run across all protocols, so the generated keys are unique within one response.
            int counterType = 0;
            int counter = 0;

            // Collects, per collection, the check-log ids that no longer hold a current drug, for
            // pruning after the loop.
            var diedprotocols = new Dictionary<string, HashSet<string>>();
            // Maps group numbers within the current check log to new numbers. It is cleared for
            // each log, so groups never link items across logs.
            var newGroups = new Dictionary<int, int>();

            foreach (var item in protocols)
            {
                foreach (var subitem in item.Value)
                {
                    bool diedprotocol = true;

                    newGroups.Clear();

                    var checkd = Protocols.CheckActualDrugs(subitem);

                    // A repealed log is marked dead without looking at its items.
                    if (checkd.repeal)
                    {
                        if (diedprotocols.ContainsKey(item.Key))
                            diedprotocols[item.Key].Add(subitem.id);
                        else
                            diedprotocols.Add(item.Key, new HashSet<string> { subitem.id });
                    }
                    else
                    {

                        if (checkd.liquids != null)
                        {
                            foreach (var ls in checkd.liquids)
                            {
                                // Repealed or phantom liquids are skipped and do not advance
                                // either counter.
                                if (ls.repeal || ls.phantom)
                                    continue;

                                counterType++; counter++;

                                var lstofront = ls;
                                // If the response's first liquids have groups 5, 5 and 7, they get
                                // counterType 1, 2 and 3, and so groups 1, 1 and 3.
                                if (lstofront.group != null && lstofront.group.Value > 0)
                                {
                                    if (!newGroups.ContainsKey(lstofront.group.Value))
                                        newGroups.Add(lstofront.group.Value, counterType);
                                    // Every liquid of an original group gets the number of the
                                    // group's first liquid, and drugs in that group point at it too.
                                    lstofront.group = newGroups[lstofront.group.Value];
                                }

                                    // The protocol's own key is kept in proto_key before a display
                                    // key such as Liq_0001 replaces it; doctor, clinic, department
                                    // and date are copied from the check log.
                                    lstofront.proto_key = lstofront.key;
                                lstofront.key = "Liq_" + counter.ToString("0000");
                                lstofront.doctor_code = subitem.doctor_code;
                                lstofront.clinic_code = subitem.clinic_code;
                                lstofront.dep_code = subitem.dep_code;
                                lstofront.date = subitem.date;

                                response.liquids.Add(lstofront);
                            }
                        }
                        if (checkd.drugs != null)
                        {
                            foreach (var ls in checkd.drugs)
                            {
                                if (ls.repeal || ls.phantom)
                                    continue;

                                var lstofront = ls;
                                // A drug keeps its group only if a liquid of the same log opened
                                // that group; otherwise, or without a group, it gets 0. After the
                                // liquids above, a drug in group 5 gets 1 and one in group 9 gets
                                // 0.
                                if (lstofront.group != null && lstofront.group.Value > 0 && newGroups.ContainsKey(lstofront.group.Value))
                                    lstofront.group = newGroups[lstofront.group.Value];
                                else
                                    lstofront.group = 0;

                                // counter continues past the liquids, so two liquids followed by a
                                // drug give Liq_0001, Liq_0002 and Drug_0003.
                                counter++;

                                lstofront.proto_key = lstofront.key;
                                lstofront.key = "Drug_" + counter.ToString("0000");
                                lstofront.doctor_code = subitem.doctor_code;
                                lstofront.clinic_code = subitem.clinic_code;
                                lstofront.dep_code = subitem.dep_code;
                                lstofront.date = subitem.date;

                                response.drugs.Add(lstofront);
                                // Only a kept drug marks the log as live, so a log whose remaining
                                // items are all liquids is treated as dead.
                                diedprotocol = false;
                            }
                        }
                        if (diedprotocol)
                        {
                            if (diedprotocols.ContainsKey(item.Key))
                                diedprotocols[item.Key].Add(subitem.id);
                            else
                                diedprotocols.Add(item.Key, new HashSet<string> { subitem.id });
                        }
                    }
                }
            }
            // patient.id is set whether the patient was found by id or by code and key.
            if (diedprotocols.Count > 0)
                await ClearProtocolsAsync(patient.id, diedprotocols);

            // CRCGetter is initialized before its lookup is used.
            CRCGetter.InitMongo();
            // Integer division drops the last four digits of the numeric patient id, so "1234567"
            // gives 123. patient.id must be a numeric string here.
            var protoData = CRCGetter.FindClRcs(Convert.ToUInt64(patient.id) / 10000, null, 3350081);
            if (protoData?.Count > 0)
            {
                // Item2 holds encrypted ids, which are decrypted below into decimal strings for
                // the graph query.
                var cgData = CRConverter.LoadFromProto(protoData.First());
                var actualCR = cgData.Item2;
                // The flag is reset to false only when a record was found; otherwise it keeps its
                // default.
                response.is_collector_available = false;
                var allIds = new List<string>();
                if (actualCR != null && actualCR.Count > 0)
                {
                    var getCollectorsRequest = new GetSemanticNewBigId();
                    foreach (var crId in actualCR)
                        allIds.Add(service.DecryptUInt64(crId).ToString());
                    // Queries the graph from all decrypted ids at level 1936 with route 0 and an
                    // empty lib list.
                    var requestParams = new RequestSemantic
                    {
                        key = KeyGraph,
                        binarization = 0,
                        libid = allIds,
                        level = new List<ushort> { 1936 },
                        deep = 1,
                        route = 0,
                        locale = "ru",
                        isForcedDefaultLocale = true,
                        lib = new List<ushort>(),
                        NextArm = (UMKBRequests.NextArm)1
                    };
                    var collectorElements = getCollectorsRequest.Get(requestParams, false).graph;
                    // Collectors count as available when the graph returns more edges than ids
                    // were queried: 3 ids with 4 edges give true, 3 with 3 give false. A null
                    // graph leaves the flag false.
                    if (collectorElements?.Count > allIds.Count)
                        response.is_collector_available = true;
                }
            }

            // Patient ids and drug lists are encrypted with the same service as the last step,
            // after every id-based lookup above has used the plain values.
            response.patient = Cipher.EncryptPatient(response.patient, service);
            response.liquids = Cipher.EncryptDrags(response.liquids, service);
            response.drugs = Cipher.EncryptDrags(response.drugs, service);
            return response;
        }

        /// <summary>
        /// Returns the first patient whose id field matches, or null. The filter runs once to count
        /// and again to fetch.
        /// </summary>
        public static Patient GetPatient(string id) => MongoBase.DB.GetCollection<Patient>(DBConst.Patients_Collection).Find(Builders<Patient>.Filter.Eq("id", id)).CountDocuments() > 0 ? MongoBase.DB.GetCollection<Patient>(DBConst.Patients_Collection).Find(Builders<Patient>.Filter.Eq("id", id)).ToList()[0] : null;
        /// <summary>
        /// Finds a patient by miscode together with keyid, where keyid is the key converted by
        /// Utils.KeyUlongId with 905 and KeyIdbycode. Returns null when no document matches both.
        /// </summary>
        public static async Task<Patient> GetPatientAsync(string code, string key, string KeyIdbycode)
        {
            string keyid = Utils.KeyUlongId(key, 905, KeyIdbycode).ToString();

            var doc = MongoBase.DB.GetCollection<Patient>(DBConst.Patients_Collection);
            var filter = new BsonDocument()
            {
                { "$and", new BsonArray()
                {
                    { new BsonDocument("miscode",code)},
                    { new BsonDocument("keyid", keyid)}
                }
                }
            };
            return await (await doc.FindAsync(filter)).FirstOrDefaultAsync();
        }
        /// <summary>
        /// Batch lookup result. alert starts as a 200 success and patients as an empty list, so
        /// callers get both even when nothing matched.
        /// </summary>
        public class Pats
        {
            public string searched { get; set; }
            public UMKBRequests.Alert alert { get; set; } = new UMKBRequests.Alert { code = "200", level = "success" };
            public List<Pat> patients { get; set; } = new List<Pat>();
        }
        /// <summary>
        /// Slim view of a patient carrying only id, name, email and birthdate.
        /// </summary>
        public class Pat
        {
            public string id { get; set; }
            public string name { get; set; }
            public string email { get; set; }
            public long? birthdate { get; set; }
        }

        /// <summary>
        /// Loads patients whose _id is in Ids and copies each into a Pat, reading the cursor batch
        /// by batch. An id with no document is simply missing from the list. On an exception, alert
        /// becomes a sticky 500 and patients already read stay in the list.
        /// </summary>
        public static async Task<Pats> GetPatientAsync(IEnumerable<string> Ids, BigIdCryptography service)
        {
            var response = new Pats();
            try
            {
                var doc = MongoBase.DB.GetCollection<Patient>(DBConst.Patients_Collection);
                var filter = new BsonDocument()
                {
                    { "_id", new BsonDocument("$in", new BsonArray(Ids)) }
                };
                using (var cursor = await doc.FindAsync<Patient>(filter))
                {
                    while (await cursor.MoveNextAsync())
                    {
                        var rows = cursor.Current;
                        foreach (var row in rows)
                        {
                            response.patients.Add(new Pat()
                            {
                                id = row.id,
                                birthdate = row.birthdate,
                                email = row.email,
                                name = row.name
                            });
                        }
                    }
                }
                return response;
            }
            catch (Exception e)
            {
                response.alert = new UMKBRequests.Alert
                {
                    code = "500",
                    level = "error",
                    message = e.Message,
                    title = "Server Error",
                    sticky = true
                };
                return response;
            }
        }
        /// <summary>
        /// Returns the key's numeric id and the code joined by an underscore, so id 55 with code
        /// "A1" gives "55_A1". Throws on an empty key; lookup failures, including the not-found
        /// case thrown inside the try, are rethrown with the prefix "Common.Methods.UpSertPatient:
        /// ".
        /// </summary>
        public static string KeyId(string key, string code, string KeyIdbycode)
        {
            if (string.IsNullOrEmpty(key))
                throw new Exception("Common.Methods.KeyCode: patient.miscode&key should not be NULL");
            try
            {
                // Looks the key up as a code in 905, asking for bigint ids.
                var temp = getIdByCode.Get(new UMKBRequests.Models.API.Codes.FromCodesArgs()
                {
                    codes = new List<string> { key },
                    libs = new List<ushort> { 905 },
                    permit = new UMKBRequests.Models.API.Codes.Permit()
                    {
                        key = KeyIdbycode
                    },
                    responseIDType = UMKBRequests.Models.API.Codes.EnumResponseIdType.bigint
                });

                // Every level of the nested result must be present and non-empty before [0][0] is
                // read.
                if (temp == null || temp.LongIDs == null || temp.LongIDs.Count == 0 || temp.LongIDs[0] == null ||
                    temp.LongIDs[0].Count == 0)
                    throw new Exception("getIdByCode: key not found");

                return string.Format("{0}_{1}", temp.LongIDs[0][0].LongId, code);
            }
            catch (Exception e)
            {
                throw new Exception("Common.Methods.UpSertPatient: " + e.Message);
            }
        }
        #region Деприкейтные функции для работы с пациентами
        /// <summary>
        /// Функция загрузки пациента на сервер MongoDB
        /// </summary>
        /// <param name="patient">Данные пациента</param>
        /// <returns>null или Exception в случае ошибки</returns>
        public static Exception UpSertPatient(Patient patient)
        {
            try
            {
                var collection = MongoBase.DB.GetCollection<Patient>(DBConst.Patients_Collection);
                var filter = Builders<Patient>.Filter.Eq("id", patient.id);
                var items = collection.Find(filter).ToList();
                // Unlike UpSert, replacement overwrites the whole document, including actualproto.
                if (items.Count > 0) collection.ReplaceOne(filter, patient);
                else collection.InsertOne(patient);
                return null;
            }
            catch (Exception e)
            {
                return e;
            }
        }
        /// <summary>
        /// Sets only actualproto on the document with this id; with no match nothing changes and
        /// null is still returned.
        /// </summary>
        public static async Task<Exception> UpdatePatientPrescriptsAsync(string patientId, Dictionary<string, HashSet<string>> actualproto)
        {
            try
            {
                var doc = MongoBase.DB.GetCollection<Patient>(DBConst.Patients_Collection);
                var filter = Builders<Patient>.Filter.Eq("id", patientId);
                var update = Builders<Patient>.Update.Set("actualproto", actualproto);
                await doc.UpdateOneAsync(filter, update);
                return null;
            }
            catch (Exception e)
            {
                return e;
            }
        }
        /// <summary>
        /// Функция загрузки пациента на сервер MongoDB
        /// </summary>
        /// <param name="patient">Данные пациента</param>
        /// <returns>null или Exception в случае ошибки</returns>
        public static Exception UpSertPatient(Patient patient, string key, string KeyIdbycode)
        {
            // A missing patient, miscode or key is reported as a returned exception, not thrown.
            if (patient == null || string.IsNullOrEmpty(patient.miscode) || string.IsNullOrEmpty(key))
                return new Exception("Common.Methods.UpSertPatient: patient.miscode&key should not be NULL");

            try
            {
                var temp = getIdByCode.Get(new UMKBRequests.Models.API.Codes.FromCodesArgs()
                {
                    codes = new List<string> { key },
                    libs = new List<ushort> { 905 },
                    permit = new UMKBRequests.Models.API.Codes.Permit()
                    {
                        key = KeyIdbycode
                    },
                    responseIDType = UMKBRequests.Models.API.Codes.EnumResponseIdType.bigint
                });

                if (temp == null || temp.LongIDs == null || temp.LongIDs.Count == 0 || temp.LongIDs[0] == null ||
                    temp.LongIDs[0].Count == 0)
                    return new Exception("getIdByCode: key not found");

                // keyid is written onto the patient before matching, so the stored document
                // carries it and the filter below uses it.
                patient.keyid = temp.LongIDs[0][0].LongId.ToString();

                var collname = DBConst.Patients_Collection;

                // Matching is on the miscode and keyid pair, not on id, and only one matching
                // document is replaced.
                var filter = new BsonDocument()
                {
                    { "$and", new BsonArray()
                    {
                        { new BsonDocument("miscode", patient.miscode)},
                        { new BsonDocument("keyid", patient.keyid)}
                    }
                    }
                };

                var collection = MongoBase.DB.GetCollection<Patient>(collname);
                var items = collection.Find(filter).ToList();
                if (items.Count > 0) collection.ReplaceOne(filter, patient);
                else collection.InsertOne(patient);
                return null;
            }
            catch (Exception e)
            {
                return new Exception("Common.Methods.UpSertPatient: " + e.Message);
            }
        }
        /// <summary>
        /// Sets genpassport_exist only if a patient with this id exists. Returns null both when it
        /// updates and when no document exists, and the caught exception on failure.
        /// </summary>
        public static Exception UpdateGenpassportExist(string patient, bool exist)
        {
            try
            {
                var collRcName = DBConst.Patients_Collection;
                var doc = MongoBase.DB.GetCollection<Patient>(collRcName);
                var filter = Builders<Patient>.Filter.Eq("id", patient);
                var update = Builders<Patient>.Update.Set("genpassport_exist", exist);
                var items = doc.Find(filter).ToList();
                if (doc.Find(filter).CountDocuments() > 0)
                    doc.UpdateOne(filter, update);
                return null;
            }
            catch (Exception e)
            {
                return e;
            }
        }

        #endregion
    }
}
