/*
 * Keeps patient records in a MongoDB collection and runs the steps around creating and reading
 * them. Add checks the caller's rights through the core API and tidies the name fields. It then
 * finds the linked doctor and clinic through graph queries, registers the patient with AddToEMC,
 * and stores the result with UpSert. GetActualPreceptAsync reads a patient, loads the protocol
 * documents listed in actualproto, renumbers the liquids and drugs still in force, and prunes
 * spent protocol ids through ClearProtocolsAsync. It encrypts the output last. The UpdateMainAsync
 * overloads merge incoming data with FillFeldsChecked before writing, and every database call goes
 * through MongoBase.DB, which builds the handle, class map, collection and indexes on first use.
 */
using ValteVik.EMC.ECP.Models;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Mutations = Common.Methods.Mutations;

namespace ValteVik.EMC.ECP.Methods.Patients
{
    /// <summary>
    /// Static methods with no state of their own; the only shared state is the lazily built
    /// MongoBase database handle.
    /// </summary>
    public static class Patients
    {
        #region public methods
        /// <summary>
        /// Добавление (учетная запись|идентификация) пациента по наименованию сервиса (EcpService)
        /// </summary>
        /// <param name="key">Internal key</param>
        /// <param name="authkey">External key</param>
        /// <param name="EcpService">Наименование сервиса</param>
        public static PatientAdd Add(string key, string authkey, string EcpService, ECPLib.Common.Patient.Models.Patient patient, ulong doctorId, ulong clinicId, string KeyGraph, string KeyModelingEMC, string UrlMod,
            string KeyPatientInfoForEmail, string KeyRegistrUserByUser)
        {
            // Either key alone is enough, but the patient and the service name are both required;
            // anything else returns a 400 alert without touching the remote API or the database.
            if (patient == null || (string.IsNullOrEmpty(key) && string.IsNullOrEmpty(authkey)) || string.IsNullOrEmpty(EcpService))
                return new PatientAdd { alert = new UMKBCoreAPI.Models.Api.Responses.Alert { Code = "400", Level = "error", Message = "Patients.Add: Bad Request" }, };
            else
                try
                {
                    // This instance is only used for the early-return alerts; on the main path it
                    // is replaced by the result of AddToEMC.
                    var response = new PatientAdd();
                    // The rights check runs under the service name as Application, with Gateway
                    // and Login left null.
                    var check = CoreApi.UmkbApi.Billing.CheckRightsUserId(
                        new UMKBCoreAPI.Models.Api.Requests.RequestCheckRights { Key = key, AuthKey = authkey, Gateway = null, Login = null, Application = EcpService }
                        );
                    // A non-200 code and a zero user id are both failures. The check's own alert
                    // is returned so the caller sees the remote reason.
                    if (check.Alert.Code != "200" || check.UserId == 0)
                    {
                        response.alert = check.Alert;
                        return response;
                    }
                    // Derived owner id, for example UserId 7 gives 7 * 10000 + 902 = 70902. It is
                    // the graph LibId below and is passed to AddToEMC as userid.
                    ulong owner = check.UserId * 10000 + 902;

                    //Подстрахуемся
                    if (string.IsNullOrEmpty(patient.patronymic))
                        patient.patronymic = string.Empty;
                    else
                        patient.patronymic = patient.patronymic.Trim();
                    // Each name part ends up either empty or trimmed. A whitespace-only part
                    // passes IsNullOrEmpty but trims to an empty string, so the checks further
                    // down treat it as absent.
                    if (string.IsNullOrEmpty(patient.lastname))
                        patient.lastname = string.Empty;
                    else
                        patient.lastname = patient.lastname.Trim();
                    if (string.IsNullOrEmpty(patient.firstname))
                        patient.firstname = string.Empty;
                    else
                        patient.firstname = patient.firstname.Trim();
                    // A name is built only when none was sent: the present parts joined by spaces,
                    // for example "Ivanov", "Petr", "Sergeevich" give "Ivanov Petr Sergeevich". A
                    // name that was sent is only trimmed.
                    if (string.IsNullOrEmpty(patient.name))
                    {
                        if (!string.IsNullOrEmpty(patient.lastname))
                            patient.name = patient.lastname;
                        if (!string.IsNullOrEmpty(patient.firstname))
                            patient.name += $" {patient.firstname}";
                        if (!string.IsNullOrEmpty(patient.patronymic))
                            patient.name += $" {patient.patronymic}";
                    }
                    else
                        patient.name = patient.name.Trim();
                    // When fio is empty it becomes the last name plus initials, for example
                    // "Ivanov P. S.". Without a last name, the first present part is used whole,
                    // so "Petr" and "Sergeevich" give "Petr S.".
                    if (string.IsNullOrEmpty(patient.fio))
                    {
                        if (!string.IsNullOrEmpty(patient.lastname))
                            patient.fio = patient.lastname;
                        if (!string.IsNullOrEmpty(patient.firstname))
                        {
                            // This check picks between starting fio with the whole first name and
                            // appending its initial with a trailing dot.
                            if (string.IsNullOrEmpty(patient.fio))
                                patient.fio = patient.firstname;
                            else
                                patient.fio += $" {patient.firstname[0]}.";
                        }
                        if (!string.IsNullOrEmpty(patient.patronymic))
                        {
                            if (string.IsNullOrEmpty(patient.fio))
                                patient.fio = patient.patronymic;
                            else
                                patient.fio += $" {patient.patronymic[0]}.";
                        }

                    }
                    else
                        patient.fio = patient.fio.Trim();
                    // Guarantees a list for AddToEMC and the stored record. An empty list leaves
                    // genpassport_exist untouched further down.
                    if (patient.mutations == null)
                        patient.mutations = new List<ECPLib.Common.Patient.Models.Mutation>();

                    // The doctor name stays empty unless the graph supplies it. AddToEMC rejects
                    // an empty doctorName with 400, so a doctor without a name in the graph stops
                    // the whole add there.
                    var fiodoctor = string.Empty;
                    //Ищем ассоциированного врача
                    var patternsFio = CoreApi.UmkbApi.Umkb.GetSemantic(
                        new UMKBCoreAPI.Models.Api.Requests.Umkb.RequestGetSemantic
                        {
                            LibId = new List<string> { owner.ToString() },
                            Level = new List<ushort> { 9112 },
                            Key = KeyGraph,
                            Lib = new List<ushort> { 902 },
                            Route = 1,
                            Deep = 1,
                            Binarization = 0,
                            SelectLevelB = new HashSet<ushort> { 952 }
                        });
                    // A missing graph or a non-200 code stops the add and returns the graph's
                    // alert.
                    if (patternsFio.Graph == null || patternsFio.Alert.Code != "200")
                    {
                        response.alert = patternsFio.Alert;
                        return response;
                    }
                    // Only edges that start at the owner are considered, and the first one with
                    // LevelB 952 decides. The loop breaks there whether or not a name was found.
                    foreach (var item in patternsFio.Graph)
                    {
                        if (item.IdA != owner)
                            continue;
                        if (item.LevelB == 952)
                        {
                            // A doctorId of 0 means none was given, so the edge's target becomes
                            // the doctor and its name is read from Names. A given doctorId is
                            // kept, and it is named only if Names has it.
                            if (doctorId < 1)
                            {
                                doctorId = item.IdB;
                                fiodoctor = patternsFio.Names[(uint)doctorId];
                            }
                            else
                            {
                                if (patternsFio.Names.ContainsKey((uint)doctorId))
                                    fiodoctor = patternsFio.Names[(uint)doctorId];
                            }
                            break;
                        }
                    }
                    // The clinic is looked up only when none was given. The query starts from the
                    // doctorId chosen above and takes the first edge with LevelB 950. If there is
                    // no such edge, clinicId stays 0 and is passed on as it is.
                    if (clinicId < 1)
                    {
                        patternsFio = CoreApi.UmkbApi.Umkb.GetSemantic(
                        new UMKBCoreAPI.Models.Api.Requests.Umkb.RequestGetSemantic
                        {
                            LibId = new List<string> { doctorId.ToString() },
                            Level = new List<ushort> { 9113 },
                            Key = KeyGraph,
                            Lib = new List<ushort> { 121 },
                            Route = 1,
                            Deep = 1,
                            Binarization = 0,
                            SelectLevelB = new HashSet<ushort> { 950 }
                        });
                        // As with the doctor query, a missing graph or a failed call ends the add
                        // with that call's alert.
                        if (patternsFio.Graph == null || patternsFio.Alert.Code != "200")
                        {
                            response.alert = patternsFio.Alert;
                            return response;
                        }
                        foreach (var item in patternsFio.Graph)
                        {
                            if (item.IdA != doctorId)
                                continue;
                            if (item.LevelB == 950)
                            {
                                clinicId = item.IdB;
                                break;
                            }
                        }
                    }
                    // Any mutation sent with the patient marks it as having a genetic passport
                    // before registration.
                    if (patient.mutations != null && patient.mutations.Count > 0)
                        patient.genpassport_exist = true;

                    // The two extra keys arrive in AddToEMC as keyCheckMail and keyCrUserByUser.
                    // Note the order: authkey goes to usersAuthKey and key goes to usersKey.
                    response = AddToEMC(patient, owner, doctorId, clinicId, fiodoctor, KeyModelingEMC, UrlMod, KeyPatientInfoForEmail, KeyRegistrUserByUser, authkey, key);
                    // AddToEMC sets an alert only on failure, so a null alert or code 200 lets the
                    // add continue to storage.
                    if (response.alert != null && response.alert.Code != "200")
                        return response;

                    // The record stored is the one returned by the writer, not the input. If
                    // storing fails, the patient is cleared and a 500 alert is returned, so the
                    // caller never gets a record that was not saved.
                    var ex = UpSert(response.patient);
                    if (ex != null)
                    {
                        response.patient = null;
                        response.alert = new UMKBCoreAPI.Models.Api.Responses.Alert { Code = "500", Level = "error", Message = $"Patients.Add: {ex.Message}", };
                    }
                    return response;
                }
                catch (Exception ex)
                {
                    // Any exception from the remote calls, from the graph lookups or from
                    // AddToEMC's return path becomes a 500 alert prefixed with the method name.
                    return new PatientAdd { alert = new UMKBCoreAPI.Models.Api.Responses.Alert { Code = "500", Level = "error", Message = $"Patients.Add: {ex.Message}", }, };
                }
        }
        /// <summary>
        /// Регистрация в ЕМК сервиса
        /// </summary>
        public static PatientAdd AddToEMC(ECPLib.Common.Patient.Models.Patient pat, ulong userid, ulong doctorId, ulong clinicId, string doctorName, string keyModelling,
            string UrlMod, string keyCheckMail, string keyCrUserByUser, string usersAuthKey, string usersKey)
        {
            // First group of checks: the patient needs a name, and both userid and doctorId must
            // be non-zero. A doctor not resolved in Add therefore ends here with 400.
            if (pat == null || string.IsNullOrEmpty(pat.name) || userid == 0 || doctorId == 0)
                return new PatientAdd
                {
                    alert = new UMKBCoreAPI.Models.Api.Responses.Alert { Code = "400", Level = "error", Message = "AddToEMC: Bad Request" },
                };
            else if (string.IsNullOrEmpty(doctorName) || string.IsNullOrEmpty(keyModelling) || string.IsNullOrEmpty(keyCheckMail) || string.IsNullOrEmpty(keyCrUserByUser) ||
                (string.IsNullOrEmpty(usersAuthKey) && string.IsNullOrEmpty(usersKey)))
                return new PatientAdd
                {
                    alert = new UMKBCoreAPI.Models.Api.Responses.Alert { Code = "400", Level = "error", Message = "AddToEMC: Bad Request" },
                };
            else
            {
                // Exceptions from the writer call are turned into a 500 alert instead of being
                // thrown.
                try
                {
                    //1. Запись в UMDAPI - Открытие учетной записи пациента
                    var _pat = new ECPLib.Common.Patient.Models.Patient();
                    // The writer returns its status and hands back the written patient through the
                    // out parameter, which replaces the empty instance created just above.
                    var res = PatWriter.FullWritePatientV1(pat, userid, doctorId, clinicId, doctorName, null, keyModelling, UrlMod, out _pat);

                    var response = new PatientAdd { };
                    // Only a 200 result returns the written patient. Any other result copies the
                    // writer's alert fields one by one into the API alert type and leaves the
                    // patient null.
                    if (res.alert.code == "200")
                        response.patient = _pat;
                    else
                        response.alert = new UMKBCoreAPI.Models.Api.Responses.Alert { Code = res.alert.code, Level = res.alert.level, Message = res.alert.message, Title = res.alert.title, };
                    return response;
                }
                catch (Exception ex)
                {
                    return new PatientAdd { alert = new UMKBCoreAPI.Models.Api.Responses.Alert { Code = "500", Level = "error", Message = $"AddToEMC: {ex.Message}", }, };
                }
            }
        }
        /// <summary>
        /// UpSert пациента
        /// </summary>
        public static Exception UpSert(ECPLib.Common.Patient.Models.Patient patient)
        {
            // Matches on the model's "id" field, not on _id.
            try
            {
                var _collection = MongoBase.DB.GetCollection<ECPLib.Common.Patient.Models.Patient>(ECPConstants.DBConst.Patients_Collection);
                var filter = Builders<ECPLib.Common.Patient.Models.Patient>.Filter.Eq("id", patient.id);

                // When a record exists, its stored actualproto is copied onto the incoming patient
                // before replacement. This keeps the protocol list that GetActualPreceptAsync
                // reads even when the caller's object lacks it.
                var items = _collection.Find(filter).ToList();
                if (items.Count > 0)
                {
                    patient.actualproto = items[0].actualproto;
                    _collection.ReplaceOne(filter, patient);
                }
                else
                    _collection.InsertOne(patient);
                // Returns null on success and the exception on failure, instead of throwing, so
                // callers check the return value.
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }
        /// <summary>
        /// UpSertAsync пациента
        /// </summary>
        public static async Task<Exception> UpSertAsync(ECPLib.Common.Patient.Models.Patient patient)
        {
            // Runs the synchronous UpSert on a thread-pool task. Failures still come back as the
            // returned exception, not as a faulted task.
            return await Task.Factory.StartNew(() => UpSert(patient));
        }
        /// <summary>
        /// Обнуление ПОДСТРАХОВОЧНОЙ выгрузки пациентов от назначений (UpdatePatientPrescriptsAsync)
        /// </summary>
        public static async Task<Exception> ClearProtocolsAsync(string PatientId, Dictionary<string, HashSet<string>> DiedProtocols)
        {
            try
            {
                //1. Чистим на случай, если позволяет условия:
                if (DiedProtocols != null && DiedProtocols.Count > 0 && !string.IsNullOrEmpty(PatientId))
                {
                    var patient = GetPatient(PatientId);
                    if (patient != null && patient.actualproto != null)
                    {
                        foreach (var item in DiedProtocols)
                        {
                            // For each collection name, the spent ids are removed from the stored
                            // set, and an emptied set drops its key. For example, {"c": {a, b}}
                            // minus {"c": {a, b}} leaves no "c" entry. Collection names not in
                            // actualproto are ignored.
                            if (patient.actualproto.ContainsKey(item.Key))
                            {
                                patient.actualproto[item.Key].ExceptWith(item.Value);
                                if (patient.actualproto[item.Key].Count == 0)
                                    patient.actualproto.Remove(item.Key);
                            }
                        }
                        // Only the actualproto field is written back. The rest of the stored
                        // document is left as it is.
                        return await UpdatePatientPrescriptsAsync(PatientId, patient.actualproto);
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        /// <summary>
        /// FillFeldsChecked
        /// </summary>
        public static ECPLib.Common.Patient.Models.Patient FillFeldsChecked(ECPLib.Common.Patient.Models.Patient Source, ECPLib.Common.Patient.Models.Patient Target)
        {
            // Copies onto Target only what Source actually carries. Strings must be non-empty and
            // nullable values non-null. Target itself is changed and returned.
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
            // Mutations are replaced whole, not merged.
            if (Source.mutations != null && Source.mutations.Count > 0)
                Target.mutations = Source.mutations;
            // Gestation, lactation, alcohol, driving, pregnancy and trimester are copied without
            // any check, so Source's value, even a default one, always overwrites Target's.
            Target.gestation = Source.gestation;
            if (Source.growth != null)
                Target.growth = Source.growth;
            // Lab parameters are merged as a set, so duplicates disappear: ["a","b"] and ["b","c"]
            // give three entries. When Target has none, Target takes Source's list object itself.
            if (Source.labparams != null && Source.labparams.Count > 0)
            {
                if (Target.labparams == null)
                    Target.labparams = Source.labparams;
                else
                {
                    HashSet<string> merged = new HashSet<string>(Target.labparams);
                    merged.UnionWith(Source.labparams);
                    Target.labparams = merged.ToList();
                }
            }
            Target.lactation = Source.lactation;
            // For medical card numbers Source wins on shared keys, and keys found only in Target
            // are kept.
            if (Source.medcard_num != null && Source.medcard_num.Count > 0)
            {
                if (Target.medcard_num == null || Target.medcard_num.Count == 0)
                    Target.medcard_num = Source.medcard_num;
                else
                {
                    foreach (var i in Source.medcard_num)
                    {
                        if (Target.medcard_num.ContainsKey(i.Key))
                            Target.medcard_num[i.Key] = i.Value;
                        else
                            Target.medcard_num.Add(i.Key, i.Value);
                    }
                }
            }
            // Addresses follow the same rule: Source values overwrite matching keys, and new keys
            // are added.
            if (Source.addresses != null && Source.addresses.Count > 0)
            {
                if (Target.addresses == null || Target.addresses.Count == 0)
                    Target.addresses = Source.addresses;
                else
                {
                    foreach (var i in Source.addresses)
                    {
                        if (Target.addresses.ContainsKey(i.Key))
                            Target.addresses[i.Key] = i.Value;
                        else
                            Target.addresses.Add(i.Key, i.Value);
                    }
                }
            }
            Target.alcohol = Source.alcohol;
            if (Source.allergy != null)
                Target.allergy = Source.allergy;
            // Category entries with empty or null lists in Source are skipped. Others fill an
            // empty target entry, are unioned with an existing one, or are added as new keys.
            if (Source.categories != null && Source.categories.Count > 0)
            {
                if (Target.categories == null || Target.categories.Count == 0)
                    Target.categories = Source.categories;
                else
                {
                    foreach (var i in Source.categories)
                    {
                        if (i.Value == null || i.Value.Count == 0)
                            continue;
                        if (Target.categories.ContainsKey(i.Key))
                        {
                            if (Target.categories[i.Key] == null || Target.categories[i.Key].Count == 0)
                                Target.categories[i.Key] = i.Value;
                            else
                            {
                                HashSet<string> merged = new HashSet<string>(Target.categories[i.Key]);
                                merged.UnionWith(i.Value);
                                Target.categories[i.Key] = merged.ToList();
                            }
                        }
                        else
                            Target.categories.Add(i.Key, i.Value);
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
        /// Асинхронное получение актуальных назначений по ключу пациента, либо по uin и имеющемуся ключу (вместо key может быть authkey)
        /// </summary>
        public static async Task<ValteVik.EMC.ECP.Models.GetInfoPreparations> GetActualPreceptAsync(string patientId, string code, string key, UMKBCryptography.Encryptor service, string locale, string KeyNameListDB, string KeyGraph, string KeyIdByCode)
        {
            // The response is filled in stages: patient, then liquids and drugs, then the
            // collector flag, and everything is encrypted at the end.
            var response = new ValteVik.EMC.ECP.Models.GetInfoPreparations { };
            ECPLib.Common.Patient.Models.Patient patient;
            // Without a patientId the patient is found by MIS code and key. Otherwise it is found
            // by its id.
            if (string.IsNullOrEmpty(patientId))
                patient = await GetPatientAsync(code, key, KeyIdByCode);
            else
                patient = GetPatient(patientId);
            // An unknown patient gets a stub response with no drugs. When patientId is numeric,
            // the stub carries the encrypted id and, if the name lookup succeeds, the same value
            // as both name and fio. Errors in that lookup are ignored.
            if (patient == null)
            {
                response.patient = new ECPLib.Common.Patient.Models.Patient { };
                //Пробуем обработать патиенту. Он же уже создан в licrc
                if (!string.IsNullOrEmpty(patientId) && ulong.TryParse(patientId, out ulong patid))
                {
                    response.patient.id = service.EncryptLongId(patid);
                    try
                    {
                        var namedb = CoreApi.UmkbApi.Umkb.GetNameDB(new UMKBCoreAPI.Models.Api.Requests.Umkb.RequestKeyLibIds
                        {
                            Locale = locale,
                            IsForcedDefaultLocale = true,
                            Key = KeyNameListDB,
                            LongIds = new List<ulong> { patid }
                        }
                        );
                        if (namedb != null && namedb.Result != null && namedb.Result.Count > 0)
                            response.patient.fio = response.patient.name = namedb.Result.ElementAt(0).Value;
                    }
                    catch
                    { }
                }
                return response;
            }
            // Sex is normalised through Utils before the patient goes into the response.
            patient.sex = Utils.PatientSex(patient.sex);
            response.patient = patient;
            if (patient.mutations == null)
                patient.mutations = new List<ECPLib.Common.Patient.Models.Mutation>();
            var protocols = new Dictionary<string, List<ECPLib.Common.Patient.Models.CheckLog>>();
            var group = new HashSet<int>();
            // actualproto maps collection names to protocol ids. Each collection is queried by _id
            // for those ids, and ids with no document are simply not returned.
            if (patient.actualproto != null && patient.actualproto.Count > 0)
            {
                //выбираем из базы каждую коллекцию и в нём выбираем id, что есть в списке item.Value
                foreach (var item in patient.actualproto)
                {
                    var doc = ValteVik.EMC.ECP.Methods.MongoBase.DB.GetCollection<ECPLib.Common.Patient.Models.CheckLog>(item.Key);
                    if (doc != null)
                    {
                        if (item.Value != null)
                        {
                            var filter = new BsonDocument
                            {
                                { "_id", new BsonDocument { { "$in", new BsonArray(item.Value) } } },
                            };
                            List<ECPLib.Common.Patient.Models.CheckLog> result = await doc.FindSync(filter)
                                .ToListAsync();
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
            // counter numbers liquids and drugs together, so keys are unique across the response.
            // For example, two liquids and then a drug give Liq_0001, Liq_0002 and Drug_0003.
            // counterType counts only liquids and supplies the new group numbers.
            response.liquids = new List<ECPLib.Common.Drugs.Models.Drug>();
            int counterType = 0;
            int counter = 0;
            var diedprotocols = new Dictionary<string, HashSet<string>>();
            // The group map is cleared for each protocol, so regrouping links items only within
            // one protocol.
            var newGroups = new Dictionary<int, int>();
            foreach (var item in protocols)
            {
                foreach (var subitem in item.Value)
                {
                    bool diedprotocol = true;
                    newGroups.Clear();
                    // The protocol check decides whether the protocol as a whole is repealed. A
                    // repealed protocol is recorded as spent and none of its items are returned.
                    var checkd = Protocols.CheckActualDrugs(subitem);
                    //прокладочная проверка нас
                    if (checkd.repeal)
                    {
                        //экстримально принудительный удалитель
                        if (diedprotocols.ContainsKey(item.Key))
                            diedprotocols[item.Key].Add(subitem.id);
                        else
                            diedprotocols.Add(item.Key, new HashSet<string> { subitem.id });
                    }
                    else
                    {
                        // Repealed and phantom liquids are skipped. A kept liquid does not clear
                        // the diedprotocol flag; only a kept drug does.
                        if (checkd.liquids != null)
                        {
                            foreach (var ls in checkd.liquids)
                            {
                                if (ls.repeal || ls.phantom)
                                    continue;

                                ++counterType;
                                ++counter;
                                var lstofront = ls;

                                #region Собрать на сегмент
                                // The first liquid of each original group gives the group its new
                                // number, its counterType, and later liquids of that group share
                                // it. For example, if the first liquid with group 5 gets
                                // counterType 3, the map holds 5 -> 3.
                                if (lstofront.group.HasValue && lstofront.group.Value > 0)
                                {
                                    if (!newGroups.ContainsKey(lstofront.group.Value))
                                        newGroups.Add(lstofront.group.Value, counterType);
                                    lstofront.group = newGroups[lstofront.group.Value];
                                }
                                #endregion
                                // The original key is kept in proto_key before the sequential key
                                // replaces it. Each item also takes the doctor, clinic, department
                                // and date of its protocol.
                                lstofront.proto_key = lstofront.key;
                                lstofront.key = $"Liq_{counter.ToString("0000")}";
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

                                #region Собрать на сегмент
                                // Liquids are handled first, so the map is complete here. A drug
                                // with group 5 and the map 5 -> 3 gets 3, while a drug whose group
                                // has no liquid in this protocol gets 0.
                                if (lstofront.group.HasValue && lstofront.group.Value > 0 && newGroups.ContainsKey(lstofront.group.Value))
                                    lstofront.group = newGroups[lstofront.group.Value];
                                else
                                    lstofront.group = 0;
                                #endregion
                                // The shared counter goes up before the key is formed, so drug
                                // keys continue after the liquids' numbers.
                                ++counter;
                                lstofront.proto_key = lstofront.key;
                                lstofront.key = $"Drug_{counter.ToString("0000")}";
                                lstofront.doctor_code = subitem.doctor_code;
                                lstofront.clinic_code = subitem.clinic_code;
                                lstofront.dep_code = subitem.dep_code;
                                lstofront.date = subitem.date;
                                response.drugs.Add(lstofront);
                                // One kept drug is enough to keep the protocol in actualproto.
                                diedprotocol = false;
                            }
                        }
                        //Не отправляется в периферию, но при следующих входах оно уже не появится
                        if (diedprotocol)
                        {
                            // Same accumulation as in the repeal branch: spent ids are grouped by
                            // collection name and deduplicated by the set.
                            if (diedprotocols.ContainsKey(item.Key))
                                diedprotocols[item.Key].Add(subitem.id);
                            else
                                diedprotocols.Add(item.Key, new HashSet<string> { subitem.id });
                        }
                    }
                }
            }
            // The died ids are removed from the stored actualproto of the patient found, by id or
            // by code.
            if (diedprotocols.Count > 0)
                await ClearProtocolsAsync(patient.id, diedprotocols);
            //Виден ли collector
            CRCGetter.InitMongo();
            // The patient id divided by 10000 is passed to the lookup, so "70902" gives 7.
            // Convert.ToUInt64 throws on a non-numeric id, and this part has no catch.
            var protoData = CRCGetter.FindClRcs(Convert.ToUInt64(patient.id) / 10000, null, 3350081);
            if (protoData?.Count > 0)
            {
                (ECPLib.ClinicalGuide.Models.AnswerChecker cg, var actualCR) = CRConverter.LoadFromProto(protoData.First());
                // Once a stored record is found, the flag starts as false and becomes true only
                // through the graph check below. Without a record the flag is not set here.
                response.is_collector_available = false;
                var allIds = new List<string>();
                if (actualCR != null && actualCR.Count > 0)
                {
                    // The stored ids are encrypted. They are decrypted to numeric strings for the
                    // graph query.
                    foreach (var crId in actualCR)
                        allIds.Add(service.DecryptLongId(crId).ToString());
                    var requestParams = CoreApi.UmkbApi.Umkb.GetSemantic(
                        new UMKBCoreAPI.Models.Api.Requests.Umkb.RequestGetSemantic
                        {
                            Key = KeyGraph,
                            Binarization = 0,
                            LibId = allIds,
                            Level = new List<ushort> { 1936 },
                            Deep = 1,
                            Route = 0,
                            Locale = "ru",
                            IsForcedDefaultLocale = true,
                            Lib = new List<ushort>(),
                            NextArm = UMKBCoreAPI.Models.Enums.Index.NextArm.Right
                        });
                    var collectorElements = requestParams.Graph;
                    // The collector counts as available only when the graph returns more edges
                    // than ids were queried. With 3 ids, 4 edges give true and 3 give false, and a
                    // null graph gives false.
                    if (collectorElements?.Count > allIds.Count)
                        response.is_collector_available = true;
                }
            }
            // Encryption comes last, so the protocol cleanup and the lookup above work with plain
            // ids.
            response.patient = Cipher.EncryptPatient(response.patient, service);
            response.liquids = Cipher.EncryptDrags(response.liquids, service);
            response.drugs = Cipher.EncryptDrags(response.drugs, service);
            return response;
        }

        /// <summary>
        /// Получение пациента по id
        /// </summary>
        public static async Task<ECPLib.Common.Patient.Models.Patient> GetPatientAsync(string id)
        {
            // Returns the first document whose "id" field matches, or null.
            var doc = MongoBase.DB.GetCollection<ECPLib.Common.Patient.Models.Patient>(ECPConstants.DBConst.Patients_Collection);
            var filter = Builders<ECPLib.Common.Patient.Models.Patient>.Filter.Eq("id", id);
            var cursor = await doc.FindAsync(filter);
            return await cursor.FirstOrDefaultAsync();
        }

        /// <summary>
        /// Получение пациента по id
        /// </summary>
        public static ECPLib.Common.Patient.Models.Patient GetPatient(string id)
        {
            // Counts matches first and returns null on none. Otherwise it loads the list and
            // returns the first document, which takes a second query.
            var _collection = MongoBase.DB.GetCollection<ECPLib.Common.Patient.Models.Patient>(ECPConstants.DBConst.Patients_Collection);
            var filter = Builders<ECPLib.Common.Patient.Models.Patient>.Filter.Eq("id", id);
            var found = _collection.Find(filter);
            if (found.CountDocuments() <= 0)
                return null;
            return found.ToList()[0];
        }

        /// <summary>
        /// Получение пациента по коду МИС и ключу
        /// </summary>
        public static async Task<ECPLib.Common.Patient.Models.Patient> GetPatientAsync(string code, string key, string KeyIdbycode)
        {
            // The key is turned into a numeric id under library 905. A record matches only on both
            // miscode and that keyid, the pair that UpSertPatient with a key writes.
            var keyid = Utils.KeyUlongId(key, 905, KeyIdbycode).ToString();
            var doc = MongoBase.DB.GetCollection<ECPLib.Common.Patient.Models.Patient>(ECPConstants.DBConst.Patients_Collection);
            var filter = new BsonDocument("$and", new BsonArray
            {
                new BsonDocument("miscode", code),
                new BsonDocument("keyid", keyid)
            });
            var cursor = await doc.FindAsync(filter);
            return await cursor.FirstOrDefaultAsync();
        }

        /// <summary>
        /// Получение списка пациентов по идентификаторам
        /// </summary>
        public static async Task<Pats> GetPatientAsync(IEnumerable<string> Ids)
        {
            var response = new Pats();
            try
            {
                var _collection = MongoBase.DB.GetCollection<ECPLib.Common.Patient.Models.Patient>(ECPConstants.DBConst.Patients_Collection);
                // Matches the _id field, not the "id" field used by the other lookups. Ids with no
                // document are simply missing from the result.
                FilterDefinition<ECPLib.Common.Patient.Models.Patient> filter = new BsonDocument
                {
                    { "_id", new BsonDocument { { "$in", new BsonArray(Ids) } } },
                };
                using (var cursor = await _collection.FindAsync(filter))
                {
                    while (await cursor.MoveNextAsync())
                    {
                        // Only id, birthdate, email and name are copied into the reduced Pat
                        // projection.
                        foreach (var row in cursor.Current)
                            response.patients.Add(new Pat { id = row.id, birthdate = row.birthdate, email = row.email, name = row.name });
                    }
                }
                return response;
            }
            catch (Exception ex)
            {
                // On failure the default success alert is replaced, and the list keeps any rows
                // read before the error.
                response.alert = new UMKBCoreAPI.Models.Api.Responses.Alert { Code = "500", Level = "error", Message = ex.Message, Title = "Server Error", Sticky = true };
                return response;
            }
        }

        /// <summary>
        /// Составной идентификатор по ключу и коду
        /// </summary>
        public static string KeyId(string key, string code, string KeyIdbycode)
        {
            // A missing key throws at once. A missing code does not: the result ends in "_"
            // followed by nothing.
            if (string.IsNullOrEmpty(key))
                throw new Exception("Common.Methods.KeyCode: patient.miscode&key should not be NULL");
            try
            {
                var ids = CoreApi.UmkbApi.Umkb.GetIdByCode(new UMKBCoreAPI.Models.Api.Requests.Umkb.RequestGetIdByCode
                {
                    Codes = new List<string> { key },
                    Libs = new List<ushort> { 905 },
                    Key = KeyIdbycode,
                    ResponseIDType = UMKBCoreAPI.Models.Enums.ResponseTypeID.LongId
                });
                // Every level of the lookup result must be present and non-empty before the first
                // long id is taken.
                if (ids == null || ids.LongIds == null || ids.LongIds.Count == 0 || ids.LongIds[0] == null || ids.LongIds[0].Count == 0)
                    throw new Exception("getIdByCode: key not found");
                // The composite id is the long id and the code joined by an underscore: 12345 and
                // "A1" give "12345_A1".
                return $"{ids.LongIds[0][0].LongId}_{code}";
            }
            catch (Exception ex)
            {
                // Every failure, including the not-found case thrown just above, is rethrown with
                // the method prefix in front of the original message.
                throw new Exception($"Common.Methods.UpSertPatient: {ex.Message}");
            }
        }

        /// <summary>
        /// Обновление основных данных пациента с записью мутаций
        /// </summary>
        public static async Task<Exception> UpdateMainAsync(ECPLib.Common.Patient.Models.Patient patient, string KeyModelling, string KeyFindBellon, string KeyConceptList)
        {
            // Invalid input is returned as an exception, not thrown. The id must parse as an
            // unsigned number because the mutation write is keyed by it.
            if (patient == null)
                return new Exception("Patient is null");
            if (string.IsNullOrEmpty(patient.id))
                return new Exception("Patient ID is null");
            if (!ulong.TryParse(patient.id, out ulong patientId))
                return new Exception("Patient ID is not correct");
            try
            {
                // A new record takes the incoming patient as is. An existing one is merged, with
                // filled incoming fields taking priority.
                var _patient = await GetPatientAsync(patient.id);
                if (_patient == null)
                    _patient = patient;
                else
                    _patient = FillFeldsChecked(patient, _patient);
                // Mutations are resolved to concept ids and written to their own store under the
                // numeric patient id. The patient document then only gets genpassport_exist = true
                // and a null mutation list.
                if (_patient.mutations != null && _patient.mutations.Count > 0)
                {
                    var mut = await Mutations.GetIdOfRSAsync(_patient.mutations, KeyFindBellon, KeyConceptList);
                    // A failed mutation lookup returns before anything is written, a failed
                    // mutation write before the patient is.
                    if (mut.Alert != null && mut.Alert.Code != "200")
                        return new Exception(mut.Alert.Message);
                    var mutresult = await Mutations.UpSertPatientMutationsAsync(patientId, mut.ModelMutations.Mutations);
                    if (mutresult != null)
                        return mutresult;
                    _patient.genpassport_exist = true;
                    _patient.mutations = null;
                }
                var doc = MongoBase.DB.GetCollection<ECPLib.Common.Patient.Models.Patient>(ECPConstants.DBConst.Patients_Collection);
                var filter = Builders<ECPLib.Common.Patient.Models.Patient>.Filter.Eq("id", patient.id);
                // A replace with upsert on the "id" field creates the document when it is missing.
                await doc.ReplaceOneAsync(filter, _patient, new ReplaceOptions { IsUpsert = true });
                // Renaming runs after the write, so if it throws, the patient is already saved
                // while the exception is still returned.
                await ValteVik.EMC.ClassLib.PatientRenamer.RenameObjV2Async(_patient, KeyModelling, true, null, false);
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        /// <summary>
        /// Обновление основных данных пациента с добавлением протокола
        /// </summary>
        public static async Task<Exception> UpdateMainAsync(ECPLib.Common.Patient.Models.Patient patient, string ProtocolCollection, string ProtocolId, string KeyModelling, Dictionary<string, ECPLib.Common.Patient.Models.Mutation> NewMutations = null)
        {
            // Same validation as the other overload, with errors returned instead of thrown.
            if (patient == null)
                return new Exception("Patient is null");
            if (string.IsNullOrEmpty(patient.id))
                return new Exception("Patient ID is null");
            if (!ulong.TryParse(patient.id, out ulong patientId))
                return new Exception("Patient ID is not correct");
            Exception result = null;
            try
            {
                var _patient = await GetPatientAsync(patient.id);
                if (_patient == null)
                    _patient = patient;
                else
                    _patient = FillFeldsChecked(patient, _patient);
                // The protocol id is added to the set for its collection; the set ignores an id
                // that is already there.
                if (_patient.actualproto == null)
                    _patient.actualproto = new Dictionary<string, HashSet<string>>();
                if (_patient.actualproto.ContainsKey(ProtocolCollection))
                    _patient.actualproto[ProtocolCollection].Add(ProtocolId);
                else
                    _patient.actualproto.Add(ProtocolCollection, new HashSet<string> { ProtocolId });
                // Only mutations flagged as new entries are written. genpassport_exist is set only
                // when that write succeeds.
                if (NewMutations != null && NewMutations.Count > 0)
                {
                    var newmut = NewMutations.Where(x => x.Value.newentry.GetValueOrDefault()).ToDictionary(x => x.Key, y => y.Value);
                    if (newmut.Count > 0)
                    {
                        // A failed mutation write does not stop the patient from being saved. Its
                        // exception is kept and returned after the save.
                        result = await Mutations.UpSertPatientMutationsAsync(patientId, newmut);
                        if (result == null)
                            _patient.genpassport_exist = true;
                    }
                }
                var doc = MongoBase.DB.GetCollection<ECPLib.Common.Patient.Models.Patient>(ECPConstants.DBConst.Patients_Collection);
                var filter = Builders<ECPLib.Common.Patient.Models.Patient>.Filter.Eq("id", patient.id);
                // Unlike the other overload, the patient's mutation list is kept as it is in the
                // stored document.
                await doc.ReplaceOneAsync(filter, _patient, new ReplaceOptions { IsUpsert = true });
                await ValteVik.EMC.ClassLib.PatientRenamer.RenameObjV2Async(_patient, KeyModelling, true, null, false);
                return result;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        /// <summary>
        /// UpSert пациента по id
        /// </summary>
        public static Exception UpSertPatient(ECPLib.Common.Patient.Models.Patient patient)
        {
            try
            {
                // Replaces or inserts by the "id" field. Unlike UpSert, the stored actualproto is
                // not carried over, so the incoming object's value replaces it.
                var _collection = MongoBase.DB.GetCollection<ECPLib.Common.Patient.Models.Patient>(ECPConstants.DBConst.Patients_Collection);
                var filter = Builders<ECPLib.Common.Patient.Models.Patient>.Filter.Eq("id", patient.id);
                var items = _collection.Find(filter).ToList();
                if (_collection.Find(filter).CountDocuments() > 0)
                    _collection.ReplaceOne(filter, patient);
                else
                    _collection.InsertOne(patient);
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        /// <summary>
        /// Обновление списка актуальных протоколов пациента
        /// </summary>
        public static async Task<Exception> UpdatePatientPrescriptsAsync(string patientId, Dictionary<string, HashSet<string>> actualproto)
        {
            try
            {
                var doc = MongoBase.DB.GetCollection<ECPLib.Common.Patient.Models.Patient>(ECPConstants.DBConst.Patients_Collection);
                var filter = Builders<ECPLib.Common.Patient.Models.Patient>.Filter.Eq("id", patientId);
                // Only the actualproto field is set. When no document matches, nothing is written,
                // because this is not an upsert.
                var update = Builders<ECPLib.Common.Patient.Models.Patient>.Update.Set("actualproto", actualproto);
                await doc.UpdateOneAsync(filter, update);
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        /// <summary>
        /// UpSert пациента по коду МИС и ключу
        /// </summary>
        public static Exception UpSertPatient(ECPLib.Common.Patient.Models.Patient patient, string key, string KeyIdbycode)
        {
            // Both miscode and key are required, and a missing one is returned as an exception.
            if (patient == null || string.IsNullOrEmpty(patient.miscode) || string.IsNullOrEmpty(key))
                return new Exception("Common.Methods.UpSertPatient: patient.miscode&key should not be NULL");
            else
            {
                try
                {
                    var ids = CoreApi.UmkbApi.Umkb.GetIdByCode(new UMKBCoreAPI.Models.Api.Requests.Umkb.RequestGetIdByCode
                    {
                        Codes = new List<string> { key },
                        Libs = new List<ushort> { 905 },
                        Key = KeyIdbycode,
                        ResponseIDType = UMKBCoreAPI.Models.Enums.ResponseTypeID.LongId
                    });
                    if (ids == null || ids.LongIds == null || ids.LongIds.Count == 0 || ids.LongIds[0] == null || ids.LongIds[0].Count == 0)
                        return new Exception("getIdByCode: key not found");
                    // The resolved long id is stored as keyid on the patient before matching. This
                    // is what lets GetPatientAsync by code and key find the record later.
                    patient.keyid = ids.LongIds[0][0].LongId.ToString();
                    var filter = new BsonDocument("$and", new BsonArray
                    {
                        new BsonDocument("miscode", patient.miscode),
                        new BsonDocument("keyid", patient.keyid)
                    });
                    var _collection = MongoBase.DB.GetCollection<ECPLib.Common.Patient.Models.Patient>(ECPConstants.DBConst.Patients_Collection);
                    var items = _collection.Find(filter).ToList();
                    if (_collection.Find(filter).CountDocuments() > 0)
                        _collection.ReplaceOne(filter, patient);
                    else
                        _collection.InsertOne(patient);
                    return null;
                }
                catch (Exception ex)
                {
                    // Errors from the remote lookup or the database come back wrapped with the
                    // method prefix.
                    return new Exception($"Common.Methods.UpSertPatient: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Обновление признака наличия генетического паспорта
        /// </summary>
        public static Exception UpdateGenpassportExist(string patient, bool exist)
        {
            try
            {
                // Changes only the one flag, and only for an existing patient. A missing patient
                // leaves the database unchanged and still returns null.
                var _collection = MongoBase.DB.GetCollection<ECPLib.Common.Patient.Models.Patient>(ECPConstants.DBConst.Patients_Collection);
                var filter = Builders<ECPLib.Common.Patient.Models.Patient>.Filter.Eq("id", patient);
                var update = Builders<ECPLib.Common.Patient.Models.Patient>.Update.Set("genpassport_exist", exist);
                var items = _collection.Find(filter).ToList();
                if (_collection.Find(filter).CountDocuments() > 0)
                    _collection.UpdateOne(filter, update);
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }
        #endregion

        /// <summary>
        /// Result of Add and AddToEMC. AddToEMC sets either the patient or the alert, while Add's
        /// error paths return only an alert.
        /// </summary>
        public class PatientAdd
        {
            public UMKBCoreAPI.Models.Api.Responses.Alert alert { get; set; }
            public ECPLib.Common.Patient.Models.Patient patient { get; set; }
        }

        /// <summary>
        /// Holds the patient database, created lazily on first access through DB, under a lock.
        /// </summary>
        public static class MongoBase
        {
            /// <summary>
            /// The client is created once by Get. Get takes no lock of its own and is reached only
            /// from inside DB's lock.
            /// </summary>
            private static MongoClient _client;
            private static IMongoDatabase _db;
            private static readonly object locker = new object();

            /// <summary>
            /// Registers a legacy C# Guid serializer before any use. An exception, for example from
            /// a serializer already being registered, is swallowed.
            /// </summary>
            static MongoBase()
            {
                _db = null;
                try { BsonSerializer.RegisterSerializer(new GuidSerializer(GuidRepresentation.CSharpLegacy)); } catch { }
            }

            /// <summary>
            /// Forces the lazy setup in DB to run now instead of on the first query.
            /// </summary>
            public static void Initialization()
            {
                _ = DB;
            }

            private static MongoClient Get()
            {
                if (_client != null)
                    return _client;
                else
                {
                    var settings = MongoClientSettings.FromConnectionString(ECPConstants.DBConst.Patients_Connect);
                    _client = new MongoClient(settings);
                    return _client;
                }
            }

            public static IMongoDatabase DB
            {
                get
                {
                    // The lock covers the whole if statement, so setup runs at most once per
                    // process. _db is assigned before the class map and collection steps, so if
                    // one of them throws, later calls return the handle without retrying them.
                    lock (locker)
                    if (_db == null)
                    {
                        _db = Get().GetDatabase(ECPConstants.DBConst.Patients_DataBase);
                        // Ignoring extra elements lets documents with fields the model does not
                        // declare still deserialize.
                        if (!BsonClassMap.IsClassMapRegistered(typeof(ECPLib.Common.Patient.Models.Patient)))
                        {
                            BsonClassMap.RegisterClassMap<ECPLib.Common.Patient.Models.Patient>(cm =>
                            {
                                cm.AutoMap();
                                cm.SetIgnoreExtraElements(true);
                            });
                        }
                        // The collection and its indexes are created only when no collection with
                        // that name exists. An existing collection keeps whatever indexes it
                        // already has.
                        var collections = _db.ListCollections().ToList();
                        if (!collections.Any(x => x.GetElement("name").Value.ToString() == ECPConstants.DBConst.Patients_Collection))
                        {
                            _db.CreateCollection(ECPConstants.DBConst.Patients_Collection);
                            // Hashed, non-unique indexes on miscode, misid and email, plus one
                            // combined text index over fio and name.
                            var indexes = new List<CreateIndexModel<ECPLib.Common.Patient.Models.Patient>>
                            {
                                new CreateIndexModel<ECPLib.Common.Patient.Models.Patient>(Builders<ECPLib.Common.Patient.Models.Patient>.IndexKeys.Hashed(proto => proto.miscode), new CreateIndexOptions { Unique = false }),
                                new CreateIndexModel<ECPLib.Common.Patient.Models.Patient>(Builders<ECPLib.Common.Patient.Models.Patient>.IndexKeys.Hashed(proto => proto.misid), new CreateIndexOptions { Unique = false }),
                                new CreateIndexModel<ECPLib.Common.Patient.Models.Patient>(Builders<ECPLib.Common.Patient.Models.Patient>.IndexKeys.Hashed(proto => proto.email), new CreateIndexOptions { Unique = false }),
                                new CreateIndexModel<ECPLib.Common.Patient.Models.Patient>(Builders<ECPLib.Common.Patient.Models.Patient>.IndexKeys.Text(proto => proto.fio).Text(proto => proto.name), new CreateIndexOptions { Unique = false }),
                            };
                            _db.GetCollection<ECPLib.Common.Patient.Models.Patient>(ECPConstants.DBConst.Patients_Collection).Indexes.CreateMany(indexes);
                        }
                    }
                    return _db;
                }
            }
        }

        /// <summary>
        /// Starts with a success alert and an empty list, so callers can add rows directly and
        /// replace the alert only on failure.
        /// </summary>
        public class Pats
        {
            public string searched { get; set; }
            public UMKBCoreAPI.Models.Api.Responses.Alert alert { get; set; } = new UMKBCoreAPI.Models.Api.Responses.Alert { Code = "200", Level = "success" };
            public List<Pat> patients { get; set; } = new List<Pat>();
        }

        /// <summary>
        /// Reduced patient view holding only the four fields copied in the id-list lookup.
        /// </summary>
        public class Pat
        {
            public string id { get; set; }
            public string name { get; set; }
            public string email { get; set; }
            public long? birthdate { get; set; }
        }
    }
}
