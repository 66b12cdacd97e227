/*
 * Builds modeling requests for the UMKB core API that create or update patient, doctor and clinic
 * records and the links between them, sends each request, and turns the reply into an IResult
 * carrying an Alert. Each public method fills one RequestModeling with FieldsUMKB entries and
 * makes one call to CoreApi.UmkbApi. Entries created in the same request are numbered by a local
 * CsvId counter. Existing records are addressed by a Lib and record id split out of a composite
 * id. After the call, the methods read the per-Lib log entries for new ids and write them back
 * into the patient or request object.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using ValteVik.EMC.ECP.Models;
using ECPLib.Common.Patient.Models;
using Newtonsoft.Json;
using System.Collections.Immutable;
using UMKBCoreAPI.Models.Api.Requests;
using UMKBCoreAPI.Models.Api.Requests.Shared;
using UMKBCoreAPI.Models.Api.Responses;
using UMKBCoreAPI.Models.Api.Responses.Shared;
using UMKBCoreAPI.Models.Api.Responses.Umkb;
using UMKBCoreAPI.Assistance;

namespace ValteVik.EMC.Modeling
{
	
	
    /// <summary>
    /// Holds no state apart from the read-only FSelector table; each method builds its own request,
    /// so calls share no data.
    /// </summary>
    public static class ModelingWorker
    {
        /// <summary>
        /// Builds one field-edit entry for an existing record. The FSelector row for name supplies
        /// Model (Item1), Field (Item2) and Mode (Item3), Action is fixed to add, and id becomes
        /// MasterId as a decimal string. If name is not in FSelector, the returned FieldsUMKB keeps
        /// all its defaults, and EditDoc still adds it to the request.
        /// </summary>
        internal static FieldsUMKB MakeSat(string name, string value, ulong id, ushort lib)
        {

            FieldsUMKB res = new FieldsUMKB();
            if (FSelector.TryGetValue(name, out var tupl))
            {
                res.Mode = tupl.Item3;
                res.Value = value;
                res.Action = "add";
                res.Field = tupl.Item2;
                res.Model = tupl.Item1;
                res.Lib = lib;
                res.MasterId = id.ToString();
            }
            return res;
        }

        /// <summary>
        /// Splits a composite id into its last four decimal digits (res[0]) and its remaining
        /// leading digits (res[1]); callers pass res[0] as the Lib and res[1] as the record id.
        /// Example: 45210119 gives res[0] = 119 and res[1] = 4521, which reverses the Id * 10000 +
        /// 119 encoding in CreatePatient.
        /// </summary>
        private static uint[] GetLibId(ulong IdLibNewF)
        {
            uint[] res = new uint[2];
            res[0] = (uint)(IdLibNewF % 10000ul);
            // Subtracting the low part first makes the division exact, though integer division
            // would give the same quotient.
            res[1] = (uint)((IdLibNewF - res[0]) / 10000ul);
            return res;
        }

        /// <summary>
        /// Overload for ids that arrive as text. It returns false when the text is not a valid
        /// UInt64 (null, empty, negative, non-digit or too large), leaving res as two zeros;
        /// otherwise it splits the value as above.
        /// </summary>
        private static bool GetLibId(string IdLibNewF, out uint[] res)
        {
            res = new uint[2];
            if (UInt64.TryParse(IdLibNewF, out var val))
            {
                res = GetLibId(val);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Composes "lastname firstname patronymic|dd_MM_yyyy|email", or uses "||" when there is no
        /// birthdate. Null parts concatenate as empty strings. The result is written into Pat.name
        /// as well as returned, so the caller's patient object changes.
        /// </summary>
        private static string MakeName(Patient Pat)
        {
            if (Pat.birthdate.HasValue)
            {
                long Bdate = Pat.birthdate.Value;
                // birthdate is read as milliseconds since the Unix epoch, so 86400000 lands one
                // day after it. The DateTime has unspecified kind, so no time-zone shift is
                // applied, and only the day part appears in the name.
                DateTime BDat = new DateTime(1970, 1, 1, 0, 0, 0, 0).AddMilliseconds(Bdate);
                Pat.name = Pat.lastname + " " + Pat.firstname + " " + Pat.patronymic + "|" + BDat.ToString("dd_MM_yyyy") + "|" + Pat.email;
            }
            else
            {
                Pat.name = Pat.lastname + " " + Pat.firstname + " " + Pat.patronymic + "||" + Pat.email;
            }
            return Pat.name;
        }

        /// <summary>
        /// Creates a new patient record in one Mode 1 request, links it to a doctor and optionally
        /// a clinic, and attaches its name, birth date and text fields. On success it stores the
        /// new composite id in patient.id. When doctorId is 0, a new doctor named doctorName is
        /// created in the same request and tied to the user. The patient is returned with name and
        /// fio filled in even when the call fails, so callers must check the Alert.
        /// </summary>
        public static async Task<IResult<Patient>> CreatePatient(Patient patient, ulong userId, ulong doctorId, ulong? clinicId, string doctorName)
        {
            FavouritesResult<Patient> result = new FavouritesResult<Patient>();
            result.Result = patient;

            RequestModeling UDP = new RequestModeling
            {
                Mode = 1,
                Cache = true,
                Modeling = new List<FieldsUMKB>()
            };

            // count supplies CsvIds for entries created in this request; ModelingHelper calls
            // receive it by reference, so their entries continue the same sequence.
            int count = 0;
            uint[] idlibU = new uint[2];
            uint[] idlibD = new uint[2];
            // Both ids are split with the numeric GetLibId. idlibD is used only when doctorId is
            // non-zero, and idlibU only when it is zero.
            idlibD = GetLibId(doctorId);

            idlibU = GetLibId(userId);
            // The patient entry is added first with CsvId 0. It is the parent passed to every
            // patient link and child entry below, because it has no id yet.
            FieldsUMKB PatField = new FieldsUMKB { Lib = 119, Level = "3001", CsvId = (count++).ToString(), Model = "bel", Action = "add" };
            UDP.Modeling.Add(PatField);

            FieldsUMKB doctoPat = new FieldsUMKB();
            // A zero doctorId means no doctor record is given. A new Lib 120 entry is created with
            // doctorName as its name and tied to the user through BelAddInverse (920, 9112).
            // Because both the doctor and the patient are new, BelCreateBetween links them.
            // Otherwise, the patient is linked to the existing doctor by its split Lib and id.
            if (doctorId == 0)
            {
                var doccreator = new FieldsUMKB { Lib = 120, Level = "952", CsvId = (count++).ToString() };
                var docName = ModelingHelper.CrChildName(doccreator, doctorName, "name", "ru");
                var doctoUser = ModelingHelper.BelAddInverse(doccreator, idlibU[1], null, (ushort)idlibU[0], 920, 9112, ref count);
                UDP.Modeling.AddRange(new List<FieldsUMKB> { doccreator, doctoUser, docName });
                doctoPat = ModelingHelper.BelCreateBetween(doccreator, PatField, "9113", 97, ref count);

            }
            else
                doctoPat = ModelingHelper.BelAddInverse(PatField, idlibD[1], null, (ushort)idlibD[0], 97, 9113, ref count);

            UDP.Modeling.Add(doctoPat);
            // The birth date is stored twice: as a date_birth child entry and inside patient.name.
            // This block repeats the MakeName format, so a change to one must be mirrored in the
            // other.
            if (patient.birthdate.HasValue)
            {
                long Bdate = patient.birthdate.Value;
                DateTime BDat = new DateTime(1970, 1, 1, 0, 0, 0, 0).AddMilliseconds(Bdate);
                var dateF = ModelingHelper.CrChildDate(PatField, BDat, "date_birth");
                UDP.Modeling.Add(dateF);
                patient.name = patient.lastname + " " + patient.firstname + " " + patient.patronymic + "|" + BDat.ToString("dd_MM_yyyy") + "|" + patient.email;
            }
            else {
                patient.name = patient.lastname + " " + patient.firstname + " " + patient.patronymic + "||" + patient.email ;
                }

            // fio falls back to "lastname firstname patronymic". That result always holds at least
            // the two spaces, so the full_name entry below is always added.
            if (String.IsNullOrEmpty(patient.fio))
            {
                patient.fio = patient.lastname + " " + patient.firstname + " " + patient.patronymic;
            }

			// A clinic is linked only for a non-zero id. IdConverter.ParseUlongId splits it into a
			// Lib (Item1) and a record id (Item2), which go to BelAddInverse in the same way as
			// the existing-doctor link.
			if (clinicId.HasValue && clinicId.Value != 0ul)
			{
				var clin = IdConverter.ParseUlongId(clinicId.Value);
				UDP.Modeling.Add(ModelingHelper.BelAddInverse(PatField, clin.Item2, null, clin.Item1, 97, 9113, ref count));
			}

			var nameF = ModelingHelper.CrChildName(PatField, patient.name, "name", "ru");
            UDP.Modeling.Add(nameF);

            // Each text field is added only when non-empty, so absent values create no entries
            // rather than empty ones; all hang off PatField under Lib 119.
            if (patient.fio!=null && patient.fio != String.Empty)
                UDP.Modeling.Add(ModelingHelper.AddNewVarcharTo(PatField, patient.fio,null, "full_name", 119));
            if (patient.firstname != null && patient.firstname != String.Empty)
                UDP.Modeling.Add(ModelingHelper.AddNewVarcharTo(PatField, patient.firstname,null, "firstname", 119));
            if (patient.lastname != null && patient.lastname != String.Empty)
                UDP.Modeling.Add(ModelingHelper.AddNewVarcharTo(PatField, patient.lastname,null, "lastname", 119));
            if (patient.patronymic != null && patient.patronymic != String.Empty)
                UDP.Modeling.Add(ModelingHelper.AddNewVarcharTo(PatField, patient.patronymic,null, "patronymic", 119));
            if (patient.email != null && patient.email != String.Empty)
                UDP.Modeling.Add(ModelingHelper.AddNewVarcharTo(PatField, patient.email,null, "email", 119));
            if (patient.snils != null && patient.snils != String.Empty)
                UDP.Modeling.Add(ModelingHelper.AddNewVarcharTo(PatField, patient.snils == null ? "" : patient.snils,null, "snils", 119));

            var response = await CoreApi.UmkbApi.UmkbAsync.Modeling(UDP);
			
            var alert = new UMKBCoreAPI.Models.Api.Responses.Alert();
            result.Alert = alert;

			if (response.Result != null && response.Result.Logs != null)
			{
                // The new patient's id comes from the first log entry with Lib 119 and is encoded
                // as Id * 10000 + 119. For example, Id 4521 becomes "45210119", which GetLibId
                // splits back into 119 and 4521.
                var RR = response.Result.Logs.Find(x => x.Lib == 119);
                string ID = "";
				// A missing entry or a zero Id leaves ID empty. That case is reported as
				// BadRequest with the core's comment, and patient.id keeps its old value.
				if (RR != null && RR.Id != 0 && RR.Lib != 0)
					ID = (RR.Id * 10000 + 119).ToString();
				if (!String.IsNullOrEmpty(ID))
				{
					patient.id = ID;
					alert.Ok();
				}
				else {
                    alert.BadRequest("Some in modelling-core not working: " + response.Result.Coment, true);
                }
			}
			else
			{
				// With no result or no logs, Coment is read null-safely, so the message may end
				// with nothing after the colon.
				alert.BadRequest("Some in modelling-core not working: " + response.Result?.Coment, true);
			}

			return result;
        }




        /// <summary>
        /// Overwrites the name and text fields of an existing patient in one Mode 3 request.
        /// Entries are addressed by the Lib and record id parsed from patient.id rather than by
        /// CsvId. With rebuldname true, MakeName recomposes the name and also overwrites
        /// patient.name; otherwise patient.name is sent as it stands. Null or empty fields are left
        /// out of the request.
        /// </summary>
        public static async Task<IResult<Patient>> RenamePatient(Patient patient, Int32 user, Boolean rebuldname=true)
        {
            FavouritesResult<Patient> result = new FavouritesResult<Patient>();

            RequestModeling ULinkDP = new RequestModeling
            {
                Modeling = new List<FieldsUMKB>()
            };
           
            (ushort lib, uint id)= IdConverter.ParseUlongId(patient.id);

            // The name entry is always added first, and the Mode assignment to Modeling[0] below
            // depends on that order.
            if (rebuldname)
                ULinkDP.Modeling.Add(ModelingHelper.CrNewNamesStrong(lib, id.ToString(), MakeName(patient), "name", "ru", "add", 3));
            else
                ULinkDP.Modeling.Add(ModelingHelper.CrNewNamesStrong(lib, id.ToString(), patient.name, "name", "ru", "add", 3));

            if (!String.IsNullOrEmpty(patient.firstname))
            {
                ULinkDP.Modeling.Add(ModelingHelper.CrNewVarcharStrong(patient.firstname, null, "firstname", lib, id.ToString()));
            }
            if (!String.IsNullOrEmpty(patient.lastname))
            {
                ULinkDP.Modeling.Add(ModelingHelper.CrNewVarcharStrong(patient.lastname, null, "lastname", lib, id.ToString()));
            }
            if (!String.IsNullOrEmpty(patient.patronymic))
            {
                ULinkDP.Modeling.Add(ModelingHelper.CrNewVarcharStrong(patient.patronymic, null, "patronymic", lib, id.ToString()));
            }
            if (patient.birthdate.HasValue)
            {
                // Same millisecond-epoch conversion as in CreatePatient, but sent as a "yyyy-MM-dd
                // HH:mm:ss" string. Here any time-of-day part of birthdate is kept, while the
                // dd_MM_yyyy name format drops it.
                DateTime date = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                date = date.AddMilliseconds(patient.birthdate.Value);
                ULinkDP.Modeling.Add(ModelingHelper.DateCreateStrong(date.ToString("yyyy-MM-dd HH:mm:ss"), "date_birth", lib, id.ToString(), "add", 3));
            }
            if (!String.IsNullOrEmpty(patient.snils))
            {
                ULinkDP.Modeling.Add(ModelingHelper.CrNewVarcharStrong(patient.snils, null, "snils", lib, id.ToString()));
            }
            if (!String.IsNullOrEmpty(patient.fio))
            {
                ULinkDP.Modeling.Add(ModelingHelper.CrNewVarcharStrong(patient.fio, null, "full_name", lib, id.ToString()));
            }
            if (!String.IsNullOrEmpty(patient.email))
            {
                ULinkDP.Modeling.Add(ModelingHelper.CrNewVarcharStrong(patient.email, null, "email", lib, id.ToString()));
            }
            ULinkDP.Cache = true;
            // Sets Mode 3 on the name entry, which is always at index 0 because it was added
            // before any optional field.
            ULinkDP.Modeling[0].Mode = 3;
            ULinkDP.Mode = 3;
            // The cast runs in the default unchecked context, so a negative user wraps; for
            // example, -1 becomes 4294967295.
            ULinkDP.User = (UInt32)user;
            ULinkDP.Action = "add";

            var response = await CoreApi.UmkbApi.UmkbAsync.Modeling(ULinkDP);

            // The core's own Alert is passed through when present; otherwise a code 200 success
            // alert is made. response.Result is not inspected, and the patient is returned either
            // way.
            if (response.Alert != null)
            {
                result.Alert = response.Alert;
            }
            else
            {
                result.Alert = new Alert { Code = "200", Level = "success" };
            }
            result.Result = patient;
            return result;
        }

        /// <summary>
        /// Sends field updates for an existing doctor as a synchronous Mode 3 request. Each
        /// non-null scalar property becomes one MakeSat entry with Lib 120, and each non-null item
        /// of a list property becomes its own entry. A doctor.id that does not parse returns a 400
        /// "Invalid Id" result without calling the core. TotalError 0 gives Ok and any other value
        /// InternalError, and in both cases the core's comment becomes the message.
        /// </summary>
        public static IResult<DoctorModel> EditDoc(DoctorModel doctor, Int32? user)
        {
            RequestModeling UDP = new RequestModeling
            {
                Modeling = new List<FieldsUMKB>()
            };

            UDP.Mode = 3;
            // A missing user is sent as 0.
            if (user.HasValue)
            {
                UDP.User = (UInt32)user.Value;
            }
            else
            {
                UDP.User = 0;
            }
            
            UDP.Cache = true;
            UDP.Action = "add";

            if (UInt64.TryParse(doctor.id, out var uid))
            {
                // The parsed value is narrowed to uint before it becomes MasterId, so only its low
                // 32 bits are used. Unlike the patient methods, the id is not split into Lib and
                // record parts.
                uint id = (uint)uid;
                if (doctor.fio != null)
                {

                    // Each key passed to MakeSat must match an FSelector key, which picks the
                    // model, field name and mode for that entry.
                    UDP.Modeling.Add(MakeSat("fio", doctor.fio, id, 120));
                }
                if (doctor.fname != null)
                {
                    UDP.Modeling.Add(MakeSat("fname", doctor.fname, id, 120));
                }
                if (doctor.lname != null)
                {
                    UDP.Modeling.Add(MakeSat("lname", doctor.lname, id, 120));
                }
                if (doctor.patronymic != null)
                {
                    UDP.Modeling.Add(MakeSat("patronymic", doctor.patronymic, id, 120));
                }
                if (doctor.sex != null)
                {
                    UDP.Modeling.Add(MakeSat("sex", doctor.sex, id, 120));
                }
                
                
                if (doctor.snils != null)
                {
                    UDP.Modeling.Add(MakeSat("snils", doctor.snils, id, 120));
                }

                // The list properties are cast to List<string>, so any other runtime collection
                // type throws InvalidCastException. Null items are skipped, and an empty list adds
                // nothing.
                if (doctor.diploms!=null)
                {
                    var list = (List<string>)doctor.diploms;
                    if (list.Count>0)
                    {
                        foreach (var item in list)
                        {
                            if (item != null) UDP.Modeling.Add(MakeSat("diploms", item, id, 120));
                        }
                    }
                    
                }
                if (doctor.licenses != null)
                {
                    var list = (List<string>)doctor.licenses;
                    if (list.Count > 0)
                    {
                        foreach (var item in list)
                        {
                            if (item != null) UDP.Modeling.Add(MakeSat("licenses", item, id, 120));
                        }
                    }

                }
                if (doctor.emails != null)
                {
                    var list = (List<string>)doctor.emails;
                    if (list.Count > 0)
                    {
                        foreach (var item in list)
                        {
                            if (item != null) UDP.Modeling.Add(MakeSat("emails", item, id, 120));
                        }
                    }

                }
                if (doctor.phone != null)
                {
                    var list = (List<string>)doctor.phone;
                    if (list.Count > 0)
                    {
                        foreach (var item in list)
                        {
                            if (item != null) UDP.Modeling.Add(MakeSat("phone", item, id, 120));
                        }
                    }

                }
                



            }
            else {
                return new FavouritesResult<DoctorModel> { Alert = new Alert {Code="400", Message="Invalid Id" } };
            }
			// Unlike CreatePatient and RenamePatient, this uses the synchronous Umkb client.
			var response = CoreApi.UmkbApi.Umkb.Modeling(UDP);
			var res = new FavouritesResult<DoctorModel> { Alert = new Alert(), Result = doctor };
			if (response.Result != null)
			{
				if (response.Result.TotalError == 0)
				{
					res.Alert.Ok();
				}
				else {
					res.Alert.InternalError(null, true);
				}
				// The core's comment replaces whatever message Ok or InternalError set.
				res.Alert.Message = response.Result.Coment;
				return res;
			}
			else {
				// No result at all is reported as InternalError with "ModError".
				res.Alert.InternalError("ModError", true);
				return res;
			}

        }

        /// <summary>
        /// Creates the missing parts of a clinic, doctor (creator) and patient trio and links them,
        /// picking a fixed branch by which of Cr.clinic and Cr.creator are given. An unparseable
        /// userid returns 400 "invalid USERID". New ids read from the logs are stored as the raw
        /// log Id, not the composite form CreateMIS builds with IdConverter.GetUlongId. Cr is not
        /// validated first; combinations that match no branch return a 400 or 500 alert with Cr
        /// echoed in the ComboMis.
        /// </summary>
        public static IResult<ComboMis> CreateMIS2(ValteVik.EMC.Requests.CrObj Cr)
        {
            // A missing client is thrown as an exception rather than returned as an alert.
            if (CoreApi.UmkbApi == null)
                throw new ApplicationException("ValteVik.EMC.CoreApi.UmkbApi ==null!");
            if (CoreApi.UmkbApi.Umkb == null)
                throw new ApplicationException("ValteVik.EMC.CoreApi.UmkbApi.Umkb ==null!");

            RequestModeling UDP = new RequestModeling();
            UDP.Modeling = new List<FieldsUMKB>();
            UDP.Mode = 1;
            UDP.Cache = true;
            UDP.Action = "add";
            int count = 0;
            if (Cr.userid != null && GetLibId(Cr.userid,out var id1))
            {
                // No clinic id, so the clinic and patient are both created: the clinic takes CsvId
                // 0 and the patient CsvId 1. The clinic is tied to the user with BelAddInverse
                // (920, 9112), and since neither new record has an id yet, BelCreateBetween links
                // the patient to the clinic.
                if (Cr.clinic == null)
                {

                    var frclinic = new FieldsUMKB { Lib = 121, Level = "950", Code = Cr.clinicsCode, CsvId = (count).ToString(), Model = "bel" };
                    count++;
                    var frpat = new FieldsUMKB { Lib = 119, Level = "3001", Code = Cr.code, CsvId = (count).ToString(), Model = "bel" };
                    count++;


                    var docuser = ModelingHelper.BelAddInverse(frclinic, id1[1], null, (ushort)id1[0], 920, 9112, ref count);
					var doctopat = ModelingHelper.BelCreateBetween(frclinic, frpat, "9113", 97, ref count);

					UDP.Modeling.AddRange(new List<FieldsUMKB> {  frclinic, frpat, docuser, doctopat});
                    // A creator code adds a new doctor linked to both new entries; without one, no
                    // doctor record is made in this branch.
                    if (!string.IsNullOrEmpty(Cr.creatorsCode))
                    {
                        var frcreator = new FieldsUMKB { Lib = 120, Level = "952", Action = "add", Model = "bel", CsvId = (count).ToString() };
                        count++;
                        frcreator.Code = Cr.creatorsCode;
                        var creator_clinic = ModelingHelper.BelCreateBetween(frclinic, frcreator, "9113", 97, ref count);
                        var creator_patient = ModelingHelper.BelCreateBetween(frcreator, frpat, "9113", 97, ref count);
                        UDP.Modeling.AddRange(new List<FieldsUMKB> { frcreator, creator_clinic, creator_patient });

                        if (Cr.creatorsName != null)
                        {
                            UDP.Modeling.Add(ModelingHelper.CrChildName(frcreator, Cr.creatorsName, "name", "ru"));
                        }
                    }
                    if (Cr.clinicsName != null)
                    {
                        UDP.Modeling.Add(ModelingHelper.CrChildName(frclinic, Cr.clinicsName, "name", "ru"));
                    }
                    if (Cr.name != null)
                    {
                        UDP.Modeling.Add(ModelingHelper.CrChildName(frpat, Cr.name, "name", "ru"));
                    }
                    var response = CoreApi.UmkbApi.Umkb.Modeling(UDP);

                    // Each new record's id is the Id of the first log entry with its Lib (120 for
                    // the doctor, 121 for the clinic, 119 for the patient). A null Result or no
                    // matching entry gives null.
                    if (Cr.creator == null && !string.IsNullOrEmpty(Cr.creatorsCode))
						Cr.creator = response.Result?.Logs.Find(x => x.Lib == 120)?.Id.ToString();

					if (Cr.clinic == null)
                        Cr.clinic = response.Result?.Logs.Find(x => x.Lib == 121)?.Id.ToString();
                   
                    ComboMis combo = new ComboMis(Cr);
                    combo.id =response.Result?.Logs.Find(x => x.Lib == 119)?.Id.ToString();
                    var json = JsonConvert.SerializeObject(response);
                    // The alert is the core's own, created if absent. It is then set to Ok for
                    // TotalError 0, InternalError otherwise, or InternalError "ModError" when
                    // there is no result. The same block is repeated in every branch below.
                    if (response.Result != null)
                    {
                        if (response.Result.TotalError == 0)
                        {
                            if (response.Alert == null)
                            {
                                response.Alert = new Alert();
                            }
                            response.Alert.Ok();
                        }
                        else
                        {
                            if (response.Alert == null)
                            {
                                response.Alert = new Alert();
                            }
                            response.Alert.InternalError(null, true);
                        }
                    }
                    else
                    {
                        if (response.Alert == null)
                        {
                            response.Alert = new Alert();
                        }
                        response.Alert.InternalError("ModError", true);
                    }
                    return new FavouritesResult<ComboMis> { Alert = response.Alert, Result = combo };

                }
                else
                {
                    // Clinic given but no creator id. Either a new patient is created for the
                    // clinic (Cr.id null, Cr.code set), or, for an existing patient, only a new
                    // doctor is created from creatorsCode and linked to both.
                    if (Cr.creator == null) {

                        // The clinic id must parse. The new patient is linked to it with
                        // BelAddInverse, and a creator code, if present, adds a new doctor linked
                        // to the clinic and to the new patient.
                        if (Cr.clinic!=null && GetLibId(Cr.clinic,out var cliniId) && Cr.id == null && Cr.code!=null)
                        {
                            var frpat = new FieldsUMKB { Lib = 119, Level = "3001", Action = "add", Model = "bel" };
                            frpat.Code = Cr.code;
                            frpat.CsvId = (count).ToString();
                            count++;


                            var docatlinic = ModelingHelper.BelAddInverse(frpat, cliniId[1], null, (ushort)cliniId[0], 97, 9113, ref count);
                            UDP.Modeling.AddRange(new List<FieldsUMKB>()  { frpat, docatlinic });
                            if (Cr.creatorsCode != null && Cr.creatorsCode != string.Empty)
                            {
                                var frcreator = new FieldsUMKB { Lib = 120, Level = "952", Action = "add", Model = "bel" };
                                frcreator.Code = Cr.creatorsCode;
                                frcreator.CsvId = (count).ToString();
                                count++;
                                var doctoclinic = ModelingHelper.BelAddInverse(frcreator, cliniId[1], null, (ushort)cliniId[0], 97, 9113, ref count);
                                var docupat = ModelingHelper.BelCreateBetween(frcreator, frpat, "9113", 97, ref count);
                                UDP.Modeling.AddRange(new List<FieldsUMKB> {   frcreator, doctoclinic, docupat });

                                if (Cr.creatorsName != null) {
                                    UDP.Modeling.Add(ModelingHelper.CrChildName(frcreator, Cr.creatorsName, "name", "ru"));
                                }
                            }

                            if (Cr.name != null)
                            {
                                UDP.Modeling.Add(ModelingHelper.CrChildName(frpat, Cr.name, "name", "ru"));
                            }

                            var response = CoreApi.UmkbApi.Umkb.Modeling(UDP);
                            var idpat = response.Result?.Logs.Find(x => x.Lib == 119)?.Id.ToString();
                            if (Cr.creator == null && !string.IsNullOrEmpty(Cr.creatorsCode))
                                Cr.creator = response.Result?.Logs.Find(x => x.Lib == 120)?.Id.ToString(); 
                            if (Cr.clinic == null)
                                Cr.clinic = response.Result.Logs.Find(x => x.Lib == 121).Id.ToString();
                            ComboMis combo = new ComboMis(Cr);
                            combo.id = idpat; 


                            if (response.Result != null)
                            {
                                if (response.Result.TotalError == 0)
                                {
                                    if (response.Alert == null)
                                    {
                                        response.Alert = new Alert();
                                    }
                                    response.Alert.Ok();
                                }
                                else
                                {
                                    if (response.Alert == null)
                                    {
                                        response.Alert = new Alert();
                                    }
                                    response.Alert.InternalError(null, true);
                                }
                            }
                            else
                            {
                                if (response.Alert == null)
                                {
                                    response.Alert = new Alert();
                                }
                                response.Alert.InternalError("ModError", true);
                            }
							return new FavouritesResult<ComboMis> { Alert = response.Alert, Result = combo };
						}
                        else if (Cr.clinic != null && GetLibId(Cr.clinic, out cliniId) && Cr.id != null && GetLibId(Cr.id, out var patid))
                        {
                            if (Cr.creatorsCode != null && Cr.creatorsCode != string.Empty)
                            {
                                var frcreator = new FieldsUMKB { Lib = 120, Level = "952", Action = "add", Model = "bel" };
                                frcreator.Code = Cr.creatorsCode;
                                // The doctor is the first entry in this request, so its CsvId is
                                // fixed at 0 and count is advanced past it.
                                frcreator.CsvId = 0.ToString();
                                count++;
                                var doctoclinic = ModelingHelper.BelAddInverse(frcreator, cliniId[1], null, (ushort)cliniId[0], 97, 9113, ref count);
                                // The patient already exists, so BelAdd links it by its parsed Lib
                                // and id instead of using BelCreateBetween.
                                var docupat = ModelingHelper.BelAdd(frcreator, patid[1], null, (ushort)patid[0], 97, 9113, ref count);
                                UDP.Modeling.AddRange(new List<FieldsUMKB> { frcreator, doctoclinic, docupat  });

                                if (Cr.creatorsName != null)
                                    if (Cr.creatorsName != null)
                                    {
                                        UDP.Modeling.Add(ModelingHelper.CrChildName(frcreator, Cr.creatorsName, "name", "ru"));
                                    }

                                var response = CoreApi.UmkbApi.Umkb.Modeling(UDP);
                                var idpat1 = response.Result?.Logs.Find(x => x != null && x.Lib == 119);
                                // When no Lib 119 entry comes back, the given Cr.id is kept as the
                                // result id.
                                string id = idpat1 != null ? idpat1.Id.ToString() : Cr.id;
                                if (Cr.creator == null && Cr.creatorsCode!=null)
                                    Cr.creator = response.Result?.Logs.Find(x => x.Lib == 120)?.Id.ToString();
                                if (Cr.clinic == null)
                                    Cr.clinic = response.Result.Logs.Find(x => x.Lib == 121).Id.ToString();

                                ComboMis combo = new ComboMis(Cr);
                                combo.id = id; 
                                if (response.Result != null)
                                {
                                    if (response.Result.TotalError == 0)
                                    {
                                        if (response.Alert == null)
                                        {
                                            response.Alert = new Alert();
                                        }
                                        response.Alert.Ok();
                                    }
                                    else
                                    {
                                        if (response.Alert == null)
                                        {
                                            response.Alert = new Alert();
                                        }
                                        response.Alert.InternalError(null, true);
                                    }
                                }
                                else
                                {
                                    if (response.Alert == null)
                                    {
                                        response.Alert = new Alert();
                                    }
                                    response.Alert.InternalError("ModError", true);
                                }
								return new FavouritesResult<ComboMis> { Alert = response.Alert, Result = combo };
							}
                            else return new FavouritesResult<ComboMis> { Alert = new Alert { Code = "500", Message = "Make doctor" }, Result = new ComboMis(Cr) };
                        }
                        else
                        {
                            // Reached when the clinic id does not parse, when neither a patient id
                            // nor a patient code is given, or when the patient id does not parse.
                            return new FavouritesResult<ComboMis> { Alert = new Alert { Code = "500", Message = "Make doctor" }, Result = new ComboMis(Cr) };

						}
                    }
                    else
                    {
                        // Clinic and creator ids are both given and parse, so only the patient is
                        // new, and BelAddInverse links it to each existing record. Any other case
                        // returns 400 "invalid data".
                        if (Cr.clinic != null && GetLibId(Cr.clinic, out var cliniId) && Cr.creator!=null && GetLibId(Cr.creator, out var crid))
                        {
                            var frpat = new FieldsUMKB { Lib = 119, Level = "3001", Action = "add", Model = "bel" };
                            frpat.Code = Cr.code;
                            frpat.CsvId = (count).ToString();
                            count++;

                            var docatlinic = ModelingHelper.BelAddInverse(frpat, cliniId[1], null, (ushort)cliniId[0], 97, 9113, ref count);
                            var docaddcrid = ModelingHelper.BelAddInverse(frpat, crid[1], null, (ushort)crid[0], 97, 9113, ref count);
                            UDP.Modeling.AddRange(new List<FieldsUMKB>() {  frpat, docaddcrid, docatlinic });

                            if (Cr.name != null)
                            {
                                UDP.Modeling.Add(ModelingHelper.CrChildName(frpat, Cr.name, "name", "ru"));
                            }

                            var response = CoreApi.UmkbApi.Umkb.Modeling(UDP);
                            var idpat = response.Result?.Logs.Find(x => x.Lib == 119)?.Id.ToString();
                            if (Cr.creator == null && Cr.creatorsCode != null)
                                Cr.creator = response.Result.Logs.Find(x => x.Lib == 120).Id.ToString();
                            if (Cr.clinic == null)
                                Cr.clinic = response.Result.Logs.Find(x => x.Lib == 121).Id.ToString();
                            if (response.Result != null)
                            {
                                if (response.Result.TotalError == 0)
                                {
                                    if (response.Alert == null)
                                    {
                                        response.Alert = new Alert();
                                    }
                                    response.Alert.Ok();
                                }
                                else
                                {
                                    if (response.Alert == null)
                                    {
                                        response.Alert = new Alert();
                                    }
                                    response.Alert.InternalError(null, true);
                                }
                            }
                            else
                            {
                                if (response.Alert == null)
                                {
                                    response.Alert = new Alert();
                                }
                                response.Alert.InternalError("ModError", true);
                            }
                            // The id is set after ComboMis is built from Cr, so it is the raw Lib
                            // 119 log Id, or null.
                            var crt = new FavouritesResult<ComboMis> { Alert = response.Alert, Result = new ComboMis(Cr) };
                            crt.Result.id = idpat;
                            return crt;
                        }
                        else
                        {
                            return new FavouritesResult<ComboMis> { Alert = new Alert { Code = "400", Message = "invalid data" }, Result = new ComboMis(Cr) };
                        }
                    }
                }
            }
            else
            {
                return new FavouritesResult<ComboMis> { Alert = new Alert { Code = "400", Message = "invalid USERID" }, Result = new ComboMis(Cr) };

            }
        }
        /// <summary>
        /// Requires, for each of clinic, patient and doctor, either an id or a code, and rejects an
        /// id of "0". Because &amp;&amp; binds tighter than ||, each test reads as (id empty and
        /// code empty) or id equals "0". Any failure throws ArgumentException, which CreateMIS lets
        /// propagate. Example: clinic null with clinicsCode "C1" passes, while clinic "0" fails
        /// whatever the code.
        /// </summary>
        private static void CheckCrObj(ValteVik.EMC.Requests.CrObj Cr)
        {
            if (string.IsNullOrEmpty(Cr.clinic) && string.IsNullOrEmpty(Cr.clinicsCode) || Cr.clinic != null && Cr.clinic.Equals("0"))
                throw new ArgumentException("ClinicId and ClinicCode uncorrect!");


            if (string.IsNullOrEmpty(Cr.id) && string.IsNullOrEmpty(Cr.code) || Cr.id != null && Cr.id.Equals("0"))
                throw new ArgumentException("PatientId and PatientCode uncorrect!");


            if (string.IsNullOrEmpty(Cr.creator) && string.IsNullOrEmpty(Cr.creatorsCode) || Cr.creator != null && Cr.creator.Equals("0"))
                throw new ArgumentException("DoctorId and DoctorCode uncorrect!");
        }
        /// <summary>
        /// After CheckCrObj, creates each of clinic, doctor and patient from its code when its id
        /// is empty, then links every pair according to which side is new. New ids are converted
        /// with IdConverter.GetUlongId and written back into Cr, so the returned ComboMis carries
        /// them. When all three ids are given, the request holds no entries but is still sent.
        /// </summary>
        public static IResult<ComboMis> CreateMIS(ValteVik.EMC.Requests.CrObj Cr)
        {
            if (CoreApi.UmkbApi == null)
                throw new ApplicationException("ValteVik.EMC.CoreApi.UmkbApi ==null!");
            if (CoreApi.UmkbApi.Umkb == null)
                throw new ApplicationException("ValteVik.EMC.CoreApi.UmkbApi.Umkb ==null!");

            CheckCrObj(Cr);

            var UDP = new RequestModeling
            {
                Modeling = new List<FieldsUMKB>(),
                Mode = 1,
                Cache = true,
                Action = "add"
            };
            
            int count = 0;
            // userid must parse as a number. Its split parts are used only to tie a newly created
            // clinic to the user.
            if (Cr.userid!=null&& GetLibId(Cr.userid,out var id1))
            {
                /*Строчка для клиники*/
                bool createclinic = string.IsNullOrEmpty(Cr.clinic), createpatient = string.IsNullOrEmpty(Cr.id), 
                    createdoctor = string.IsNullOrEmpty(Cr.creator);
                // Each create flag means the matching id is empty. CheckCrObj then guarantees a
                // non-empty code, so the matching entry below is always built when its flag is
                // set, and the link steps can rely on it being non-null.
                FieldsUMKB fclinic = null, fpatient = null, fcreator = null;
                if (createclinic)
                {
                    // New entries take consecutive CsvIds in the order clinic, doctor, patient,
                    // skipping any that already exist; for example, with only the doctor and
                    // patient new, they get 0 and 1.
                    fclinic = new FieldsUMKB { Lib = 121, Level = "950", Code = Cr.clinicsCode, CsvId = (count).ToString(), Model = "bel" };
                    UDP.Modeling.Add(fclinic);
                    count++;
                    if (Cr.clinicsName != null)
                        UDP.Modeling.Add(ModelingHelper.CrChildName(fclinic, Cr.clinicsName,"name", "ru"));   
                }
                if (createdoctor)
                {
                    if (!string.IsNullOrEmpty(Cr.creatorsCode))
                    {
                        fcreator = new FieldsUMKB { Lib = 120, Level = "952", Action = "add", Model = "bel", CsvId = (count).ToString(), Code = Cr.creatorsCode };
                        count++;
                        UDP.Modeling.Add(fcreator);
                        if(Cr.creatorsName!=null) UDP.Modeling.Add(ModelingHelper.CrChildName(fcreator, Cr.creatorsName, "name", "ru"));
                    }
                }
                if (createpatient)
                {
                    fpatient = new FieldsUMKB { Lib = 119, Level = "3001", Model = "bel", Code = Cr.code, CsvId = (count).ToString() };
                    UDP.Modeling.Add(fpatient);
                    count++;
                    if (Cr.name != null) UDP.Modeling.Add(ModelingHelper.CrChildName(fpatient, Cr.name, "name", "ru"));
                }
                /*cвязи*/
                if(createclinic)  UDP.Modeling.Add(ModelingHelper.BelAddInverse(fclinic, id1[1], null, (ushort)id1[0], 920, 9112, ref count));
                // Clinic–doctor link. BelCreateBetween is used when both are new, BelAdd from a
                // new clinic to an existing doctor, and BelAddInverse from a new doctor to an
                // existing clinic. If the existing id does not parse, the link is skipped without
                // an error; when both exist, no link is made.
                if (createclinic || createdoctor)
                {
                    if (createclinic && createdoctor) UDP.Modeling.Add(ModelingHelper.BelCreateBetween(fclinic, fcreator, "9113", 97, ref count));
                    else if(createclinic && GetLibId(Cr.creator, out var idcreator))
                    {
                        UDP.Modeling.Add(ModelingHelper.BelAdd(fclinic, idcreator[1], null, (ushort)idcreator[0], 97, 9113, ref count));
                    }
                    else if (createdoctor && GetLibId(Cr.clinic, out var idclinic))
                    {
                        UDP.Modeling.Add(ModelingHelper.BelAddInverse(fcreator, idclinic[1],null ,(ushort)idclinic[0], 97, 9113, ref count));
                    }

                }
                // Clinic–patient link, chosen by the same three cases.
                if (createclinic || createpatient)
                {
                    if (createclinic && createpatient)
                    {
                        UDP.Modeling.Add(ModelingHelper.BelCreateBetween(fclinic, fpatient, "9113", 97, ref count));
                    }
                    else if (createclinic && GetLibId(Cr.id, out var idpat))
                    {
                        UDP.Modeling.Add(ModelingHelper.BelAdd(fclinic, idpat[1], null, (ushort)idpat[0], 97, 9113, ref count));
                    }
                    else if (createpatient && GetLibId(Cr.clinic, out var idclinic))
                    {
                        UDP.Modeling.Add(ModelingHelper.BelAddInverse(fpatient, idclinic[1], null, (ushort)idclinic[0], 97, 9113, ref count));
                    }
                }
                // Doctor–patient link, chosen by the same three cases.
                if (createdoctor || createpatient)
                {
                    if (createdoctor && createpatient)
                    {
                        UDP.Modeling.Add(ModelingHelper.BelCreateBetween(fcreator, fpatient, "9113", 97, ref count));
                    }
                    else if (createdoctor && GetLibId(Cr.id, out var idpat))
                    {
                        UDP.Modeling.Add(ModelingHelper.BelAdd(fcreator, idpat[1], null, (ushort)idpat[0], 97, 9113, ref count));
                    }
                    else if (createpatient && GetLibId(Cr.creator, out var idcreator))
                    {
                        UDP.Modeling.Add(ModelingHelper.BelAddInverse(fpatient, idcreator[1], null, (ushort)idcreator[0], 97, 9113, ref count));
                    }
                }

                /*cвязи_конец*/
                var response = CoreApi.UmkbApi.Umkb.Modeling(UDP);
               

                // Only records created here take their id from the logs: the first entry per Lib,
                // converted with IdConverter.GetUlongId(lib, id). If there is no such entry, the
                // Cr field stays empty.
                if (createpatient && response.Result?.Logs.Find(x => x.Lib == 119) is LogReport newpat) Cr.id = IdConverter.GetUlongId(119,newpat.Id).ToString();
                if (createdoctor && response.Result?.Logs.Find(x => x.Lib == 120) is LogReport newdoc) Cr.creator = IdConverter.GetUlongId(120, newdoc.Id).ToString();
                if (createclinic && response.Result?.Logs.Find(x => x.Lib == 121) is LogReport newclin) Cr.clinic = IdConverter.GetUlongId(121, newclin.Id).ToString();

                if (response.Result != null)
                {
                    if (response.Result.TotalError == 0)
                    {
                        if (response.Alert == null)
                        {
                            response.Alert = new Alert();
                        }
                        response.Alert.Ok();
                    }
                    else
                    {
                        if (response.Alert == null)
                        {
                            response.Alert = new Alert();
                        }
                        response.Alert.InternalError(null, true);
                        // On errors, each failed log entry's Coment is collected into the alert
                        // message as its own "ERROR: ...;" line.
                        StringBuilder sb = new StringBuilder();
                        foreach (var log in response.Result.Logs)
                        {
                            if (!log.Result)
                            {
                                sb.Append("ERROR: "+log.Coment+"; "+Environment.NewLine);
                            }
                        }
                        response.Alert.Message = sb.ToString();
                    }
                }
                else
                {
                    if (response.Alert == null)
                    {
                        response.Alert = new Alert();
                    }
                    response.Alert.InternalError("ModError", true);
                }
                // Cr is returned inside ComboMis whatever the outcome, so after a partial failure
                // it may hold some new ids and not others.
                return new FavouritesResult<ComboMis> { Alert = response.Alert, Result = new ComboMis(Cr) };
            }
            else
            {
                return new FavouritesResult<ComboMis> { Alert = new Alert { Code = "400", Message = "invalid USERID" }, Result = new ComboMis(Cr) };
            }
        }

        /// <summary>
        /// Maps the property keys used by EditDoc to (model, field name, mode) for MakeSat. Scalar
        /// properties use mode 3 and list-item properties mode 2, and every row uses the varchar
        /// model.
        /// </summary>
        private static ImmutableDictionary<string, (string, string, int)> FSelector = ImmutableDictionary.CreateRange(new Dictionary<string, (string, string, int)>
        {
            { "fio", ("varchar", "full_name", 3) },
            { "fname", ("varchar", "firstName", 3) },
            { "lname", ("varchar", "lastName", 3) },
            { "patronymic", ("varchar", "middleName", 3) },
            { "sex", ("varchar", "sex", 3) },
            { "snils", ("varchar", "SNILS", 3) },
            { "diploms", ("varchar", "diplom_number", 2) },
            { "licenses", ("varchar", "certificate_number", 2) },
            { "emails", ("varchar", "email", 2) },
            { "phone", ("varchar", "phone", 2) }
        });

    }
}
