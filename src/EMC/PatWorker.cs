/*
 * Creates, updates and looks up patient records. PatWriter creates a patient either by sending a
 * batch of modeling fields to the UMKB core or by calling ModelingWorker.CreatePatient, then
 * mirrors the patient into a MongoDB collection. FullWritePatientV1 runs creation first and writes
 * to Mongo only when creation reports success, through JustWritePtM and WritePatientsSPM.
 * PatReader turns the non-null search fields into an AND filter over the same patient store. All
 * Mongo access goes through EMC_instanse.MC2PP. Errors come back as Alert objects, as a returned
 * Exception with null meaning success, or as driver exceptions that propagate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using ValteVik.EMC.ClassLib;
using ValteVik.EMC.Responses;
using ECPLib.Common.Patient.Models;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UMKBRequests;
using SMCore.Global.Models;
using UMKBCoreAPI.Models.Enums;
using Task = System.Threading.Tasks.Task;
using ValteVik.EMC.Modeling;
using Alert = SMCore.Global.Models.Alert;
using SemanticAlert = UMKBRequests.Models.API.Semantic.Alert;

#pragma warning disable CS0618
namespace ValteVik.EMC
{
    ///<summary>
    /// Класс записи информации о пациенте
    ///</summary>
    public class PatWriter
    {
        /// <summary>
        /// Obsolete with error set to true, so any call to this overload fails to compile. It
        /// builds one RequestModeling batch of field records and sends it in a single Modeling
        /// call. Records that are new in the same batch refer to each other through string CsvId
        /// keys taken from the running counter Key. Existing objects are referenced by their
        /// library and Id pairs instead. The patient id is read back from the response logs.
        /// </summary>
        [Obsolete("This method is obsolete. Call CallNewMethod instead.", true)]
        public ValteVik.EMC.Responses.ResponseСrObj CreatePatientMod(ValteVik.EMC.Requests.CrObj Cr, string KeyMod, string URL, out string id)
        {
            // Every field record built below is appended to Rm.Modeling, and the order in which
            // they are appended is the order in which they are sent.
            var Rm = new UMKBCoreAPI.Models.Api.Requests.RequestModeling() { Key = KeyMod, Mode = 1, Cache = true };
            // Counter for the batch-local CsvId keys. Without a creator it hands out 0 to the name
            // object, 1 to the patient object and 2 to the ownership link, and any link records
            // take 3 and up. With a creator it hands out 0 to the patient object, 1 to the
            // ownership link, and the links take 2 and up.
            int Key = 0;
            ulong creatorLRID = 0;
            ulong UserLRID = 0;
            // Both arrays default to two zeros, and they keep those zeros when the matching id is
            // null or does not parse.
            uint[] libId = new uint[2];
            uint[] libIdU = new uint[2];
            UMKBCoreAPI.Models.Api.Requests.Shared.FieldsUMKB newNameObj = null;
            UMKBCoreAPI.Models.Api.Requests.Shared.FieldsUMKB BelCreatorFields = null;

            if (Cr.creator != null)
            {
                // GetLibId returns two parts, which this method uses as the library (element 0)
                // and the id (element 1). If parsing fails, creatorLRID stays 0 and the branch
                // that creates a new name is taken.
                if (ulong.TryParse(Cr.creator, out creatorLRID))
                    libIdU = ValteVik.EMC.ClassLib.CmmnMethods.IdLib.GetLibId(creatorLRID);
            }

            if (Cr.userid != null)
            {
                if (ulong.TryParse(Cr.userid, out UserLRID))
                    libId = ValteVik.EMC.ClassLib.CmmnMethods.IdLib.GetLibId(UserLRID);
            }

            //Поиск имени объекта из запроса
            //{model:"names"; lang:"ru"; text: New Name}→models.bel

            if (creatorLRID == 0)
            {
                // Without a known creator, a new name object is created in the same batch, keyed
                // by CsvId "0". CObjNameChange and the two ownership links reach it through that
                // key.
                newNameObj = new UMKBCoreAPI.Models.Api.Requests.Shared.FieldsUMKB() { Lib = 120, Level = "952", CsvId = Key.ToString() };
                Key++;

                var CObjNameChange = new UMKBCoreAPI.Models.Api.Requests.Shared.FieldsUMKB
                {
                    Lib = 120,
                    Action = "add",
                    Mode = 3,
                    Model = "names",
                    Field = "name",
                    Lang = "ru",
                    Text = Cr.username,
                    CsvMasterId = newNameObj.CsvId
                };

                // Attaches the new name object to the user's library and id. If userid was missing
                // or did not parse, LibA and IdA are "0".
                var BelS = new UMKBCoreAPI.Models.Api.Requests.Shared.FieldsUMKB { Action = "add", Model = "bel", Mode = 0, Lib = 920, Level = "9112", LibB = "920", LibA = libId[0].ToString(), IdA = libId[1].ToString() };
                Rm.Modeling.AddRange(new List<UMKBCoreAPI.Models.Api.Requests.Shared.FieldsUMKB>() { newNameObj, BelS, CObjNameChange });
            }
            // Key++ is a post-increment, so the patient object takes the counter's current value
            // and the counter moves on by one.
            var ObjCreatorFields = new UMKBCoreAPI.Models.Api.Requests.Shared.FieldsUMKB { Action = "add", Model = "bel", Mode = 0, Lib = 119, Level = "3001", CsvId = (Key++).ToString() };
            if (Cr.bdate != null)
            {
                // bdate is read as milliseconds since the Unix epoch and converted to local time
                // before it is formatted.
                var d1 = (long)Cr.bdate;
                var cdate = Int64ToDateTime(d1);
                var Fbdate = new UMKBCoreAPI.Models.Api.Requests.Shared.FieldsUMKB { Action = "add", Mode = 3, Model = "date", Value = cdate.ToString("yyyy-MM-dd HH:mm:ss"), Lib = 120, Field = "date_birth" };
                Rm.Modeling.Add(Fbdate);
                // Display name is fio, the birth date and email joined by pipes. For example, fio
                // "X", a local date of 5 March 1990 and email "e" give "X|05_03_1990|e". Without a
                // birth date the middle part is empty, as in "X||e".
                Cr.name = Cr.fio + "|" + cdate.ToString("dd_MM_yyyy") + "|" + Cr.email;
            }
            else
            {
                Cr.name = Cr.fio + "||" + Cr.email;
            }

            //Определение принадлежности объекта
            //{creator = new name.id} → rels.Bel
            if (creatorLRID == 0)
            {
                Boolean LibAlink = false, LibAlinkNew = false;
                // A nonzero Id means the object already exists, so the link uses IdA or IdB.
                // Otherwise it falls back to CsvIdA or CsvIdB, which resolve inside this batch.
                var libAID = newNameObj.Id; if (libAID != 0) LibAlink = true;
                var libBID = ObjCreatorFields.Id; if (libBID != 0) LibAlinkNew = true;

                BelCreatorFields = new UMKBCoreAPI.Models.Api.Requests.Shared.FieldsUMKB { Action = "add", Model = "bel", Mode = 1, LibA = newNameObj.Lib.ToString(), LibB = ObjCreatorFields.Lib.ToString(), Level = "9113", Lib = 97, CsvId = Key.ToString() };
                Key++;
                if (LibAlink)
                { BelCreatorFields.IdA = newNameObj.Id.ToString(); }
                else { BelCreatorFields.CsvIdA = newNameObj.CsvId; }
                if (LibAlinkNew)
                { BelCreatorFields.IdB = libBID.ToString(); }
                else { BelCreatorFields.CsvIdB = ObjCreatorFields.CsvId; }
            }
            else
            {
                //Если уже есть - просто создаем имя и прикрепляем
                BelCreatorFields = new UMKBCoreAPI.Models.Api.Requests.Shared.FieldsUMKB { Action = "add", Model = "bel", Mode = 0, Lib = 97, Level = "9113", LibB = ObjCreatorFields.Lib.ToString(), LibA = libIdU[0].ToString() };
                // With an existing creator, only the patient side uses a batch key. The creator
                // side is the library and id parsed from creatorLRID.
                BelCreatorFields.CsvIdB = ObjCreatorFields.CsvId;
                BelCreatorFields.CsvId = Key.ToString();
                Key++;
                BelCreatorFields.IdA = libIdU[1].ToString();
            }

            var CCreateOFields = new UMKBCoreAPI.Models.Api.Requests.Shared.FieldsUMKB
            {
                Field = "name",
                Lang = "ru",
                Action = "add",
                Mode = 3,
                Model = "names",
                Lib = ObjCreatorFields.Lib,
                Text = Cr.name
            };
            // Attaches the display-name record to the patient object, by Id when the object has
            // one and by its batch key when it does not.
            if (ObjCreatorFields.Id != 0) CCreateOFields.MasterId = ObjCreatorFields.Id.ToString(); else CCreateOFields.CsvMasterId = ObjCreatorFields.CsvId;
            Rm.Modeling.AddRange(new List<UMKBCoreAPI.Models.Api.Requests.Shared.FieldsUMKB>() { ObjCreatorFields, BelCreatorFields, CCreateOFields });

            //Загрузка ФИО
            if (Cr.fio != null && Cr.fio != String.Empty)
            {
                // Each profile value (fio, email, snils) is added only when it is non-empty, and
                // each is tied to the patient object through CsvMasterId.
                var FioOFields = new UMKBCoreAPI.Models.Api.Requests.Shared.FieldsUMKB
                {
                    Action = "add",
                    Model = "varchar",
                    Mode = 3,
                    Value = Cr.fio,
                    Field = "full_name",
                    Lib = 119
                };
                FioOFields.CsvMasterId = ObjCreatorFields.CsvId;
                Rm.Modeling.Add(FioOFields);
            }

            //Загрузка EMail
            if (Cr.email != null && Cr.email != String.Empty)
            {
                var EmailOFields = new UMKBCoreAPI.Models.Api.Requests.Shared.FieldsUMKB
                {
                    Action = "add",
                    Model = "varchar",
                    Mode = 3,
                    Value = Cr.email,
                    Field = "email",
                    Lib = 119
                };
                EmailOFields.CsvMasterId = ObjCreatorFields.CsvId;
                Rm.Modeling.Add(EmailOFields);
            }

            //Загрузка СНИЛС
            if (Cr.snils != null && Cr.snils != String.Empty)
            {
                var EmailOFields = new UMKBCoreAPI.Models.Api.Requests.Shared.FieldsUMKB
                {
                    Action = "add",
                    Model = "varchar",
                    Mode = 3,
                    Value = Cr.snils != null ? Cr.snils : "",
                    Field = "snils",
                    Lib = 119
                };
                EmailOFields.CsvMasterId = ObjCreatorFields.CsvId;
                Rm.Modeling.Add(EmailOFields);
            }

            // Only linked objects whose library part is 121 or 120 get a link to the patient. Any
            // other link, and any string that does not parse as ulong, is passed over without
            // notice.
            List<ushort> BelongType = new List<ushort> { 121, 120 };

            if (Cr.links != null)
            {
                foreach (var linkstr in Cr.links)
                {
                    ulong LinkedObject;
                    if (ulong.TryParse(linkstr, out LinkedObject))
                    {
                        UInt32[] linkedI = ValteVik.EMC.ClassLib.CmmnMethods.IdLib.GetLibId(LinkedObject);
                        // The library part is cast to ushort before the lookup. The cast keeps
                        // only the low 16 bits, so a library number above 65535 is compared after
                        // it has been cut down.
                        if (BelongType.Contains((ushort)linkedI[0]))
                        {
                            var PatLinkOFields = new UMKBCoreAPI.Models.Api.Requests.Shared.FieldsUMKB
                            {
                                Action = "add",
                                Model = "bel",
                                Mode = 0,
                                Lib = 97,
                                Level = "9113",
                                LibB = ObjCreatorFields.Lib.ToString(),
                                LibA = linkedI[0].ToString()
                            };
                            // Each link takes its own batch key. It points at the patient through
                            // CsvIdB and at the linked object through its library and id.
                            PatLinkOFields.CsvIdB = ObjCreatorFields.CsvId;
                            PatLinkOFields.CsvId = Key.ToString();
                            Key++;
                            PatLinkOFields.IdA = linkedI[1].ToString();
                            Rm.Modeling.Add(PatLinkOFields);
                        };
                    };
                }
            }

            // Sends the whole batch at once. The method reads its result only after this call has
            // returned.
            UMKBCoreAPI.Models.Api.Responses.Umkb.ResponseModeling ModelingResolt = CoreApi.UmkbApi.Umkb.Modeling(Rm);

            // The alert is always set to Ok. The actual outcome of the modeling call reaches the
            // caller only through mstat.
            Alert okAlert = new Alert();
            okAlert.Ok();
            ValteVik.EMC.Responses.ResponseСrObj RCDoc = new ValteVik.EMC.Responses.ResponseСrObj
            {
                alerts = (UMKBRequests.Alert)(SemanticAlert)okAlert,
                mstat = ModelingResolt.Result
            };

            //логи проверяем
            UMKBCoreAPI.Models.Api.Responses.Shared.LogReport belog = ModelingResolt.Result.Logs.Find(x => x.Lib == 119);

            // The patient id is the first log entry for library 119, packed as Id*10000+119. For
            // example, an Id of 57 gives "570119". If there is no such entry, or its Id is 0, id
            // is null.
            if ((belog != null) && (belog.Id != 0) && (belog.Lib != 0)) id = (belog.Id * 10000 + 119).ToString();  // берем нужное
            else id = null;

            return RCDoc;
        }


        public static ResponseCrPatient CreatePatientMod(
            Patient Pat,
            ulong userid,
            ulong? doctorId,
            ulong? clinicId,
            string doctorName,
            List<string> links,             
            string KeyModelling,
            out Patient ResultPatient)
        {
            // Blocks on the asynchronous CreatePatient through .Result. A missing doctorId is
            // passed as 0, while clinicId is passed on still nullable.
            IResult<Patient> res = ModelingWorker.CreatePatient(Pat, userid, doctorId.GetValueOrDefault(), clinicId, doctorName).Result;
            // ResultPatient is the same object as Pat, so callers can read from it whatever
            // CreatePatient set on Pat.
            ResultPatient = Pat;
            ResponseCrPatient RCDoc = new ResponseCrPatient
            {
                patId = Pat.id,
                alert = (UMKBRequests.Alert)(SemanticAlert)new Alert()
            };
            // The outcome of CreatePatient is copied field by field into the response alert, so
            // the response reports its code, level, message, title and sticky flag.
            RCDoc.alert.code = res.Alert.Code;
            RCDoc.alert.level = res.Alert.Level;
            RCDoc.alert.message = res.Alert.Message;
            RCDoc.alert.title = res.Alert.Title;
            RCDoc.alert.sticky = res.Alert.Sticky;
            return RCDoc;
        }

        public static ResponseCrPatient CreatePatientMod(
            Patient Pat,
            ulong userid,
            ulong? doctorId,
            ulong? clinicId,
            string doctorName,
            List<string> links,
            string KeyModelling,
            string Url,
            out Patient ResultPatient)
        {
            // Forwards to the eight-parameter overload with the same patient, ids, name, links and
            // key.
            return CreatePatientMod(Pat, userid, doctorId, clinicId, doctorName, links, KeyModelling, out ResultPatient);
        }

        /// <summary>
        /// Upserts a single patient through WritePatientsSPM and reports Ok with the patient id as
        /// the message. If the bulk write throws, the exception propagates and no alert is
        /// returned.
        /// </summary>
        public static SMCore.Global.Models.Alert JustWritePtM(ECPLib.Common.Patient.Models.Patient doc)
        {
            SMCore.Global.Models.Alert Al = new SMCore.Global.Models.Alert();
            WritePatientsSPM(new List<ECPLib.Common.Patient.Models.Patient> { doc });
            Al.Ok();
            ((SemanticAlert)Al).message = doc.id;
            return Al;
        }

        #region Core

        /// <summary>
        /// Обновление пациентской формы записей актуальных документов
        /// </summary>
        /// <param name="patientId">идентификатор пациента</param>
        /// <param name="actualproto">актуальные документы пациента</param>
        /// <returns>exception or NULL</returns>
        public static async Task<Exception> UpdatePatientPrescriptsAsync(string patientId, Dictionary<String,HashSet<string>> actualproto)
        {

            try
            {
                // Sets the whole actualproto dictionary at once, replacing the stored one, on the
                // document whose id matches. If no document matches, nothing changes and null is
                // still returned.
                var filter = Builders<Patient>.Filter.Eq(x => x.id, patientId);
                var update = Builders<Patient>.Update.Set(x => x.actualproto , actualproto);
                // Failures from the driver are caught below and returned as the result instead of
                // being thrown to the caller.
                await EMC_instanse.MC2PP.CurrentPatClctn.UpdateOneAsync(filter, update);
            }
            catch (Exception e)
            {
                return(e);
            }
            return null;
        }

        /// <summary>
        /// метод обновления флага существования документа "геномный паспорт"
        /// </summary>
        /// <param name="patient">идентификатор пациента</param>
        /// <param name="exist">true/false - документ создан</param>
        /// <returns>exception or NULL</returns>
        public static Exception UpdateGenpassportExist(string patient, bool exist)
        {
            try
            {
                var filt = Builders<ECPLib.Common.Patient.Models.Patient>.Filter.Eq(x => x.id, patient);
                var upd = Builders<ECPLib.Common.Patient.Models.Patient>.Update.Set(x => x.genpassport_exist, exist);
                // Reads the matching documents first and sends the update only when at least one
                // exists. UpdateOne changes at most one document.
                List<Patient> pat = EMC_instanse.MC2PP.CurrentPatClctn.Find(filt).ToList();
                if (pat.Count > 0)
                {
                    EMC_instanse.MC2PP.CurrentPatClctn.UpdateOne(filt, upd);
                }
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        /// <summary>
        /// Вставка или замена пациента по miscode и идентификатору ключа
        /// </summary>
        /// <param name="patient">пациент</param>
        /// <param name="key">код ключа</param>
        /// <param name="KeyidByCode">ключ доступа к поиску идентификатора по коду</param>
        /// <returns>exception or NULL</returns>
        public static Exception UpSertPatient(ECPLib.Common.Patient.Models.Patient patient, string key, string KeyidByCode)
        {
            // Precondition: the patient must be present and both miscode and key must be
            // non-empty. Otherwise an Exception is returned before any remote call is made.
            if (patient == null || String.IsNullOrEmpty(patient.miscode) || String.IsNullOrEmpty(key))
                return new Exception("Common.Methods.UpSertPatient: patient.miscode&key should not be NULL");
            try
            {
                // Resolves the key code to a long id within library 905. The result is stored as
                // patient.keyid and forms half of the match condition.
                var idByCode = CoreApi.UmkbApi.Umkb.GetIdByCode(new UMKBCoreAPI.Models.Api.Requests.Umkb.RequestGetIdByCode()
                {
                    Codes = new List<string>() { key },
                    Libs = new List<ushort>() { 905 },
                    Key = KeyidByCode,
                    ResponseIDType = UMKBCoreAPI.Models.Enums.ResponseTypeID.LongId
                });
                // Guards each level of the nested result, so that the indexing [0][0] below cannot
                // fail.
                if (idByCode == null || idByCode.LongIds == null || idByCode.LongIds.Count == 0 || idByCode.LongIds[0] == null || idByCode.LongIds[0].Count == 0)
                    return new Exception("getIdByCode: key not found");

                patient.keyid = idByCode.LongIds[0][0].LongId.ToString();
                var conditions = new BsonArray();
                conditions.Add(new BsonDocument("miscode", patient.miscode));
                conditions.Add(new BsonDocument("keyid", patient.keyid));
                // A patient is identified by the pair miscode and keyid together, through an
                // explicit $and of both equalities.
                FilterDefinition<ECPLib.Common.Patient.Models.Patient> filter = new BsonDocument("$and", conditions);
                IMongoCollection<ECPLib.Common.Patient.Models.Patient> patmc = EMC_instanse.MC2PP.CurrentPatClctn;
                // Replaces the matching document if one exists and inserts the patient otherwise.
                // Any exception is wrapped in a new Exception that carries only the method name
                // and the original message.
                if (patmc.Find(filter).CountDocuments() > 0)
                    patmc.ReplaceOne(filter, patient);
                else
                    patmc.InsertOne(patient);
                return null;
            }
            catch (Exception ex)
            {
                return new Exception("Common.Methods.UpSertPatient: " + ex.Message);
            }
        }
        #endregion Core


        public static Alert RenamePatientFull(ECPLib.Common.Patient.Models.Patient Pat, string KeyMod, string URLMod)
        {
            Alert Al;
            ulong nameLibId;
            // The patient id must parse as ulong, because it is passed as the model id for the
            // rename. A non-numeric id gives BadRequest without any remote call.
            if (ulong.TryParse(Pat.id, out nameLibId))
            {
                ValteVik.EMC.Requests.ReqRenameObj ReqAdr = new ValteVik.EMC.Requests.ReqRenameObj
                {
                    MKey = KeyMod,
                    renameObj = new ValteVik.EMC.Requests.RenameObj()
                    {
                        idlib = nameLibId,
                        NewName = Pat.name
                    }
                };
                //Добавляем к пациенту в модели новое имя
                Al = ValteVik.EMC.ClassLib.PatientRenamer.RenameObj(ReqAdr, URLMod);
                // Any code other than 200 from the rename stops the method here, so the Mongo
                // record is updated only after the model has accepted the new name.
                if (((SemanticAlert)Al).code != 200) return Al;
                //Обновляем запись в ЕПЦТ       
                Al = UpsertMongoPatient(Pat);
                return Al;
            }
            else
            {
                Al = new Alert();
                Al.BadRequest("Incorrect PAtients ID", true);
                return Al;
            }
        }

        /// <summary>
        /// Метод обновления данных о пациенте в ЕПЦТ
        /// </summary>
        /// <param name="doc">Пациент, данные которого обновляются</param>
        /// <returns>Alert - status UpsertMongoPatient</returns>
        public static Alert UpsertMongoPatient(ECPLib.Common.Patient.Models.Patient doc)
        {
            // Same flow as JustWritePtM: upsert by id, then Ok with the patient id in the message.
            // A write failure surfaces as an exception, not as this alert.
            Alert Al = new Alert();
            WritePatientsSPM(new List<ECPLib.Common.Patient.Models.Patient> { doc });
            Al.Ok();
            ((SemanticAlert)Al).message = doc.id;
            return Al;
        }


        /// <summary>
        /// Перевод формата даты из Unix в стандартный
        /// </summary>
        /// <param name="theDate">Дата в Unix формате</param>
        /// <returns>Дата</returns>
        public static DateTime Int64ToDateTime(Int64 theDate)
        {
            // Treats theDate as milliseconds after 1970-01-01 00:00. The resulting DateTime has
            // Unspecified kind, which ToLocalTime treats as UTC. For example, 86400000 gives
            // 1970-01-02 00:00 UTC shown in local time. Negative values give dates before 1970.
            DateTime dtGoal = (new DateTime(1970, 1, 1, 0, 0, 0, 0)).AddMilliseconds(theDate);
            return dtGoal.ToLocalTime();
        }

        public static void WritePatientsSPM(List<ECPLib.Common.Patient.Models.Patient> patients)
        {
            // A null or empty list is a no-op, and no collection lookup is made.
            if (patients != null && patients.Count > 0)
            {
                var list = new List<WriteModel<ECPLib.Common.Patient.Models.Patient>>();
                IMongoCollection<ECPLib.Common.Patient.Models.Patient> patmc;
                // The collection comes from CheckPatColls here, while the other writers use
                // CurrentPatClctn.
                patmc = EMC_instanse.MC2PP.CheckPatColls();
                foreach (var record in patients)
                {
                    // Each patient becomes a replace keyed on id with IsUpsert set, so existing
                    // ids are overwritten whole and new ids are inserted. If the list holds the
                    // same id twice, the later replace wins.
                    ReplaceOneModel<ECPLib.Common.Patient.Models.Patient> request = new ReplaceOneModel<ECPLib.Common.Patient.Models.Patient>(Builders<ECPLib.Common.Patient.Models.Patient>.Filter.Where(x => x.id == record.id), record) { IsUpsert = true };
                    list.Add(request);
                }
                // Every replace is sent in one bulk request. It is ordered by default, so the
                // write stops at the first failing item and throws.
                patmc.BulkWrite(list);
            }
        }

        public static ResponseCrPatient FullWritePatientV2(
            Patient Pat,
            ulong userid,
            ulong? doctorId,
            ulong? clinicId,
            string doctorName,
            List<String> links,
            string KeyModelling,
            string KeyCheckMail,
            string KeyCrUserByUser,
            string UsersAuthKey,
            string UsersKey,
            out Patient ResultPatient)
        {
            var res = new ResponseCrPatient();
            ResultPatient = Pat;
            return res;
        }
        public static ResponseCrPatient FullWritePatientV1(
            Patient Pat,
            ulong userid,
            ulong? doctorId,
            ulong? clinicId,
            string doctorName,
            List<String> links,
            string KeyModelling,
            out Patient ResultPatient)
        {
            // Creates the patient in the model first. Mongo is written only when the response code
            // is "200" and both the response patId and ResultPatient.id are non-empty.
            ResponseCrPatient RCDoc = CreatePatientMod(Pat, userid, doctorId, clinicId, doctorName, links, KeyModelling, out ResultPatient);
            if (RCDoc.alert.code == "200" && !String.IsNullOrEmpty(RCDoc.patId) && !String.IsNullOrEmpty(ResultPatient.id))
            {
                Alert Al = JustWritePtM(ResultPatient);  // запись в монго и обработка результата
                // If the Mongo write reports a code other than 200, its alert replaces the
                // creation alert. Either way the same RCDoc is returned.
                if (((SemanticAlert)Al).code != 200) RCDoc.alert = (UMKBRequests.Alert)(SemanticAlert)Al;
                else
                    return RCDoc;
            }
            return RCDoc;
        }

        public static ResponseCrPatient FullWritePatientV1(
            Patient Pat,
            ulong userid,
            ulong? doctorId,
            ulong? clinicId,
            string doctorName,
            List<String> links,
            string KeyModelling,
            string Url,
            out Patient ResultPatient)
        {
            // Forwards to the eight-parameter FullWritePatientV1 with the same patient, ids, name,
            // links and key.
            return FullWritePatientV1(Pat, userid, doctorId, clinicId, doctorName, links, KeyModelling, out ResultPatient);
        }
    }

    /// <summary>
    /// Класс чтения данных пациента, для получения его ID
    /// </summary>
    public class PatReader
    {

        /// <summary>
        /// Попытка поиска пациентa - главная функция
        /// </summary>
        /// <param name="Req">Параметры пациента, котороого необходимо найти</param>
        /// <returns>Найденный пациент</returns>
        public List<ECPLib.Common.Patient.Models.Patient> FindPatient(ValteVik.EMC.ECP.Req.ReqPatientM Req)
        {
            // Instance entry point that delegates directly to the static TryFindPat.
            return TryFindPat(Req);
        }

        /// <summary>
        /// Прямая попытка поиска пациентa - PATIENT
        /// </summary>
        /// <param name="Req">Параметры пациента, котороого необходимо найти</param>
        /// <returns>Найденный пациент</returns>
        public static List<ECPLib.Common.Patient.Models.Patient> TryFindPat(ValteVik.EMC.ECP.Req.ReqPatientM Req)
        {
            // Each non-null field of currentPat adds one AND condition. If every field is null,
            // the filter stays Empty and matches every document.
            var PatM = Req.currentPat;
            var filter = Builders<ECPLib.Common.Patient.Models.Patient>.Filter.Empty;
            if (PatM.id != null) filter &= Builders<ECPLib.Common.Patient.Models.Patient>.Filter.Eq("id", PatM.id);
            if (PatM.birthdate != null) filter &= Builders<ECPLib.Common.Patient.Models.Patient>.Filter.Eq("birthdate", PatM.birthdate);
            if (PatM.fio != null) filter &= Builders<ECPLib.Common.Patient.Models.Patient>.Filter.Eq("fio", PatM.fio);
            // Email is matched exactly, but case-insensitively, through an anchored regex with the
            // "i" flag. Regex.Escape keeps characters such as "." literal, so "A.b@x" becomes
            // ^A\.b@x$.
            if (PatM.email != null) filter &= Builders<ECPLib.Common.Patient.Models.Patient>.Filter.Regex(u => u.email, new BsonRegularExpression("/^" + System.Text.RegularExpressions.Regex.Escape(PatM.email) + "$/i"));
            if (PatM.snils != null) filter &= Builders<ECPLib.Common.Patient.Models.Patient>.Filter.Eq("snils", PatM.snils);
            return EMC_instanse.MC2PP.GetSomePatMonoTable(filter, MngConsts.Patient);
        }

        /// <summary>
        /// Попытка поиска пациентa по email - ACCOUNTPATIENT
        /// </summary>
        /// <param name="Email">email пациента, котороого необходимо найти</param>
        /// <returns>Найденный пациент</returns>
        public static List<ECPLib.Common.Patient.Models.Patient> CheckPatientsEmail(string Email)
        {
            var filter = Builders<ECPLib.Common.Patient.Models.Patient>.Filter.Empty;
            // A null Email leaves the filter Empty, which matches every document in the
            // collection. Otherwise the email is matched case-insensitively and exactly, as in
            // TryFindPat.
            if (Email != null) filter &= Builders<ECPLib.Common.Patient.Models.Patient>.Filter.Regex(u => u.email, new BsonRegularExpression("/^" + System.Text.RegularExpressions.Regex.Escape(Email) + "$/i"));
            return EMC_instanse.MC2PP.GetSomePatMonoTable(filter, MngConsts.Patient);
        }
    }
}
