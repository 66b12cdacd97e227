/*
 * Converts the identifiers inside Patient and Drug models between their plain numeric form and the
 * form produced by an Encryptor, changing the passed objects in place and returning them. Patient
 * encryption parses each id first (ulong for the patient id, uint for disease, co-disease and
 * allergy ids) and leaves values that do not parse untouched. Drug fields go to the string
 * overload of EncryptBigId whenever they are non-empty, except finishAlternate, which must parse
 * as uint. Decryption runs without parsing; only finishAlternate is guarded, so whatever the
 * Encryptor does on bad input in any other field reaches the caller. The key-generating overloads
 * add positional keys, and every DecryptDrags overload funnels into the four-argument one.
 */
using ECPLib.Common.Drugs.Models;
using UMKBCryptography;

namespace ValteVik.EMC.ECP.Methods
{
    public static class Cipher
    {
        /// <summary>
        /// Расшифровка идентификаторов пациента
        /// </summary>
        public static ECPLib.Common.Patient.Models.Patient DecryptPatient(ECPLib.Common.Patient.Models.Patient patient, Encryptor service)
        {
            // A null patient yields a fresh empty Patient rather than null, unlike EncryptPatient,
            // which hands null back.
            if (patient == null)
            {
                return new ECPLib.Common.Patient.Models.Patient();
            }

            // The patient id uses the long variant of decryption and the list items below use the
            // big variant; each result is turned back into a string so the model keeps string ids.
            patient.id = service.DecryptLongId(patient.id).ToString();

            // Each list is optional: a null list is skipped and an empty one runs zero iterations.
            if (patient.disease != null)
            {
                for (var i = 0; i < patient.disease.Count; i++)
                {
                    patient.disease[i].id = service.DecryptBigId(patient.disease[i].id).ToString();
                }
            }

            if (patient.co_disease != null)
            {
                for (var i = 0; i < patient.co_disease.Count; i++)
                {
                    patient.co_disease[i].id = service.DecryptBigId(patient.co_disease[i].id).ToString();
                }
            }

            if (patient.allergy != null)
            {
                for (var i = 0; i < patient.allergy.Count; i++)
                {
                    patient.allergy[i].id = service.DecryptBigId(patient.allergy[i].id).ToString();
                }
            }

            // The same instance that came in is returned, now holding plain ids.
            return patient;
        }

        /// <summary>
        /// Зашифровка идентификаторов пациента
        /// </summary>
        public static ECPLib.Common.Patient.Models.Patient EncryptPatient(ECPLib.Common.Patient.Models.Patient patient, Encryptor service)
        {
            // Null passes straight through, so callers must handle it themselves.
            if (patient == null)
            {
                return patient;
            }

            // Only an id that parses as ulong is encrypted; for example "12345" is replaced by its
            // encrypted form, while "abc", a negative number or a value beyond ulong range stays
            // exactly as given.
            if (!string.IsNullOrEmpty(patient.id) && ulong.TryParse(patient.id, out var patientId))
            {
                patient.id = service.EncryptLongId(patientId).ToString();
            }

            if (patient.disease != null)
            {
                for (var i = 0; i < patient.disease.Count; i++)
                {
                    // Item ids must fit uint (0 to 4294967295); a larger or non-numeric id is left
                    // plain, so one list can end up holding encrypted and plain ids side by side.
                    if (uint.TryParse(patient.disease[i].id, out var id))
                    {
                        patient.disease[i].id = service.EncryptBigId(id).ToString();
                    }
                }
            }

            if (patient.co_disease != null)
            {
                for (var i = 0; i < patient.co_disease.Count; i++)
                {
                    if (uint.TryParse(patient.co_disease[i].id, out var id))
                    {
                        patient.co_disease[i].id = service.EncryptBigId(id).ToString();
                    }
                }
            }

            if (patient.allergy != null)
            {
                for (var i = 0; i < patient.allergy.Count; i++)
                {
                    if (uint.TryParse(patient.allergy[i].id, out var id))
                    {
                        patient.allergy[i].id = service.EncryptBigId(id).ToString();
                    }
                }
            }

            return patient;
        }

        /// <summary>
        /// Зашифровка идентификаторов пациента с формированием ключей
        /// </summary>
        public static ECPLib.Common.Patient.Models.Patient EncryptPatient(ECPLib.Common.Patient.Models.Patient patient, Encryptor service, bool generateKeys)
        {
            // Without key generation this is exactly the two-argument overload; the body below
            // repeats that logic and adds keys.
            if (!generateKeys)
            {
                return EncryptPatient(patient, service);
            }

            if (patient == null)
            {
                return patient;
            }

            if (!string.IsNullOrEmpty(patient.id) && ulong.TryParse(patient.id, out var id_patient))
            {
                patient.id = service.EncryptLongId(id_patient).ToString();
            }

            if (patient.disease != null)
            {
                for (var i = 0; i < patient.disease.Count; i++)
                {
                    if (uint.TryParse(patient.disease[i].id, out var id))
                    {
                        patient.disease[i].id = service.EncryptBigId(id).ToString();
                        // Keys come from the list position with a per-list prefix (D1_ for
                        // disease, D2_ for co_disease, A_ for allergy) and are set only when the
                        // id was encrypted; with disease ids "7", "x", "9" the keys become D1_0,
                        // the old key, and D1_2.
                        patient.disease[i].key = $"D1_{i}";
                    }
                }
            }

            if (patient.co_disease != null)
            {
                for (var i = 0; i < patient.co_disease.Count; i++)
                {
                    if (uint.TryParse(patient.co_disease[i].id, out var id))
                    {
                        patient.co_disease[i].id = service.EncryptBigId(id).ToString();
                        patient.co_disease[i].key = $"D2_{i}";
                    }
                }
            }

            if (patient.allergy != null)
            {
                for (var i = 0; i < patient.allergy.Count; i++)
                {
                    if (uint.TryParse(patient.allergy[i].id, out var id))
                    {
                        patient.allergy[i].id = service.EncryptBigId(id).ToString();
                        patient.allergy[i].key = $"A_{i}";
                    }
                }
            }
            return patient;
        }

        /// <summary>
        /// Зашифровка идентификаторов назначения
        /// </summary>
        public static System.Collections.Generic.List<Drug> EncryptDrags(System.Collections.Generic.List<Drug> drugs, Encryptor service)
        {
            // A null or empty list yields a new empty list, not the argument, so the caller's list
            // object is not returned in that case.
            if (drugs == null || drugs.Count == 0)
            {
                return new System.Collections.Generic.List<Drug>();
            }

            for (int i = 0; i < drugs.Count; i++)
            {
                if (!string.IsNullOrEmpty(drugs[i].fpid))
                {
                    // These fields go to the string overload of EncryptBigId without any numeric
                    // check, whenever they are non-empty.
                    drugs[i].fpid = service.EncryptBigId(drugs[i].fpid);
                }

                if (!string.IsNullOrEmpty(drugs[i].mnnid))
                {
                    drugs[i].mnnid = service.EncryptBigId(drugs[i].mnnid);
                }

                if (!string.IsNullOrEmpty(drugs[i].id))
                {
                    drugs[i].id = service.EncryptBigId(drugs[i].id);
                }

                if (!string.IsNullOrEmpty(drugs[i].freq_id))
                {
                    drugs[i].freq_id = service.EncryptBigId(drugs[i].freq_id);
                }

                if (!string.IsNullOrEmpty(drugs[i].duration_id))
                {
                    drugs[i].duration_id = service.EncryptBigId(drugs[i].duration_id);
                }

                // Dosage and its pack are optional; form, method and pack id are each handled only
                // when present and non-empty.
                if (drugs[i].dosage != null)
                {
                    if (!string.IsNullOrEmpty(drugs[i].dosage.form))
                        drugs[i].dosage.form = service.EncryptBigId(drugs[i].dosage.form);

                    if (!string.IsNullOrEmpty(drugs[i].dosage.method))
                        drugs[i].dosage.method = service.EncryptBigId(drugs[i].dosage.method);

                    if (drugs[i].dosage.pack != null && !string.IsNullOrEmpty(drugs[i].dosage.pack.id))
                        drugs[i].dosage.pack.id = service.EncryptBigId(drugs[i].dosage.pack.id);
                }

                // finishAlternate is encrypted only when it parses as uint; decryption leaves a
                // value that does not decrypt as it is.
                if (drugs[i].schedule != null && uint.TryParse(drugs[i].schedule.finishAlternate, out var u))
                {
                    // The parsed uint is passed here, so this field uses the numeric overload
                    // instead of the string one used for the other fields.
                    drugs[i].schedule.finishAlternate = service.EncryptBigId(u);
                }
            }

            // The input list itself is returned, with every drug changed in place.
            return drugs;
        }

        /// <summary>
        /// Зашифровка идентификаторов назначения с формированием ключей
        /// </summary>
        public static System.Collections.Generic.List<Drug> EncryptDrags(System.Collections.Generic.List<Drug> drugs, Encryptor service, bool generateKeys)
        {
            // Apart from the optional key step, the handling below matches the two-argument
            // EncryptDrags field by field.
            if (drugs == null || drugs.Count == 0)
            {
                return new System.Collections.Generic.List<Drug>();
            }

            for (var i = 0; i < drugs.Count; i++)
            {
                // With generateKeys, every drug gets a key from its position, even one with no
                // identifiers, and any key it already carried is overwritten.
                if (generateKeys)
                    drugs[i].key = $"drug_{i}";

                if (!string.IsNullOrEmpty(drugs[i].fpid))
                {
                    drugs[i].fpid = service.EncryptBigId(drugs[i].fpid);
                }

                if (!string.IsNullOrEmpty(drugs[i].mnnid))
                {
                    drugs[i].mnnid = service.EncryptBigId(drugs[i].mnnid);
                }

                if (!string.IsNullOrEmpty(drugs[i].id))
                {
                    drugs[i].id = service.EncryptBigId(drugs[i].id);
                }

                if (!string.IsNullOrEmpty(drugs[i].freq_id))
                {
                    drugs[i].freq_id = service.EncryptBigId(drugs[i].freq_id);
                }

                if (!string.IsNullOrEmpty(drugs[i].duration_id))
                {
                    drugs[i].duration_id = service.EncryptBigId(drugs[i].duration_id);
                }

                if (drugs[i].dosage != null)
                {
                    if (!string.IsNullOrEmpty(drugs[i].dosage.form))
                        drugs[i].dosage.form = service.EncryptBigId(drugs[i].dosage.form);

                    if (!string.IsNullOrEmpty(drugs[i].dosage.method))
                        drugs[i].dosage.method = service.EncryptBigId(drugs[i].dosage.method);

                    if (drugs[i].dosage.pack != null && !string.IsNullOrEmpty(drugs[i].dosage.pack.id))
                        drugs[i].dosage.pack.id = service.EncryptBigId(drugs[i].dosage.pack.id);
                }

                if (drugs[i].schedule != null && uint.TryParse(drugs[i].schedule.finishAlternate, out var u))
                {
                    drugs[i].schedule.finishAlternate = service.EncryptBigId(u);
                }
            }

            return drugs;
        }

        /// <summary>
        /// Расшифровка идентификаторов назначения
        /// </summary>
        public static System.Collections.Generic.List<Drug> DecryptDrags(System.Collections.Generic.List<Drug> drugs, Encryptor service)
        {
            // Defaults: no liquid substitution and locale "ru".
            return DecryptDrags(drugs, service, false, "ru");
        }

        /// <summary>
        /// Расшифровка идентификаторов назначения
        /// </summary>
        public static System.Collections.Generic.List<Drug> DecryptDrags(System.Collections.Generic.List<Drug> drugs, Encryptor service, string locale)
        {
            return DecryptDrags(drugs, service, false, locale);
        }

        /// <summary>
        /// Расшифровка идентификаторов назначения
        /// </summary>
        public static System.Collections.Generic.List<Drug> DecryptDrags(System.Collections.Generic.List<Drug> drugs, Encryptor service, bool CreateLiquidId)
        {
            // Uses locale "ru" for the name looked up when a liquid id is substituted.
            return DecryptDrags(drugs, service, CreateLiquidId, "ru");
        }

        /// <summary>
        /// Расшифровка идентификаторов назначения с формированием жидкости при отсутствии такового идентификатора
        /// </summary>
        public static System.Collections.Generic.List<Drug> DecryptDrags(System.Collections.Generic.List<Drug> drugs, Encryptor service, bool CreateLiquidId, string locale)
        {
            // Same empty-input rule as encryption: a new empty list comes back.
            if (drugs == null || drugs.Count == 0)
            {
                return new System.Collections.Generic.List<Drug>();
            }

            for (var i = 0; i < drugs.Count; i++)
            {
                if (!string.IsNullOrEmpty(drugs[i].mnnid))
                {
                    // Each non-empty field is decrypted with the big variant and stored back as a
                    // decimal string.
                    drugs[i].mnnid = service.DecryptBigId(drugs[i].mnnid).ToString();
                }

                if (!string.IsNullOrEmpty(drugs[i].fpid))
                {
                    drugs[i].fpid = service.DecryptBigId(drugs[i].fpid).ToString();
                }

                if (!string.IsNullOrEmpty(drugs[i].id))
                {
                    drugs[i].id = service.DecryptBigId(drugs[i].id).ToString();
                }
                else
                {
                    // Only a drug with an empty id gets the substitute: its id becomes
                    // HardCodeConsts.LiquidId and its name is overwritten with the value
                    // Cache.GetLF returns for that id in the requested locale; a drug whose id is
                    // present is never renamed here.
                    if (CreateLiquidId)
                    {
                        drugs[i].id = ECPConstants.HardCodeConsts.LiquidId.ToString();
                        drugs[i].name = Cache.GetLF(ECPConstants.HardCodeConsts.LiquidId, locale).value;
                    }
                }

                if (!string.IsNullOrEmpty(drugs[i].freq_id))
                {
                    drugs[i].freq_id = service.DecryptBigId(drugs[i].freq_id).ToString();
                }

                if (!string.IsNullOrEmpty(drugs[i].duration_id))
                {
                    drugs[i].duration_id = service.DecryptBigId(drugs[i].duration_id).ToString();
                }

                if (drugs[i].dosage != null)
                {
                    if (!string.IsNullOrEmpty(drugs[i].dosage.form))
                        drugs[i].dosage.form = service.DecryptBigId(drugs[i].dosage.form).ToString();

                    if (!string.IsNullOrEmpty(drugs[i].dosage.method))
                        drugs[i].dosage.method = service.DecryptBigId(drugs[i].dosage.method).ToString();

                    if (drugs[i].dosage.pack != null && !string.IsNullOrEmpty(drugs[i].dosage.pack.id))
                        drugs[i].dosage.pack.id = service.DecryptBigId(drugs[i].dosage.pack.id).ToString();
                }

                // Encryption only handled values that parsed as uint, so a value that fails to
                // decrypt was left plain and stays as it is.
                if (drugs[i].schedule != null && !string.IsNullOrEmpty(drugs[i].schedule.finishAlternate))
                {
                    // The empty catch swallows any exception from this one call and leaves the
                    // field as it was; no other field in this method has that protection.
                    try
                    {
                        drugs[i].schedule.finishAlternate = service.DecryptBigId(drugs[i].schedule.finishAlternate).ToString();
                    }
                    catch
                    {
                    }
                }
            }
            // The input list itself is returned, now holding decrypted values.
            return drugs;
        }
    }
}
