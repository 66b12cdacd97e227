/*
 * Reads stored check logs from MongoDB's monthly collections and turns the numeric ids inside them
 * into encrypted strings before returning them. GetFromChiper decodes a Base64 protobuf token into
 * a timestamp and a record id, fetches the record with Get, and passes it to the CheckLog Encrypt
 * overload. The Encrypt overloads change drugs, warnings and patient ids in place. They replace
 * each dictionary field with a new one from the EncryptDictionary or EncryptADictionary helpers,
 * because encrypting a key changes it. CheckActualDrugs works on its own: it marks liquids, drugs
 * and the whole log as repealed once their schedules have ended.
 */
using ECPLib.Checkup;
using ECPLib.Checkup.Models;
using ECPLib.Common.Patient.Models;
using ValteVik.EMC.ECP.Controls;
using ValteVik.EMC.ECP.Models;
using MongoDB.Bson;
using MongoDB.Driver;
using SMCommonUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using UMKBCryptography;

namespace ValteVik.EMC.ECP.Methods
{
    public static class Protocols
    {
        /// <summary>
        /// Selects which side of each dictionary entry is encrypted: the key, the value, or both.
        /// </summary>
        public enum EcryptPart { Key, Value, KeyValue }

        /// <summary>
        /// Changes the log in place and returns the same object. A liquid or drug whose dateFinish
        /// is at or before now gets repeal set. The log itself gets repeal only if nothing it
        /// checked is still running.
        /// </summary>
        public static ECPLib.Common.Patient.Models.CheckLog CheckActualDrugs(ECPLib.Common.Patient.Models.CheckLog logs)
        {
            var now = Converter.GetNowInt64();
            var groupsChange = new HashSet<int>();
            var groupsRepeal = new HashSet<int>();
            // Stays true only while every item checked has a finished schedule; any open or
            // missing schedule clears it. With no liquids and no drugs it stays true, and the log
            // is marked repealed.
            var aply = true;
            // Only liquids with a group are looked at. A liquid without a group is never repealed
            // and cannot clear aply.
            if (logs.liquids != null && logs.liquids.Count > 0)
                for (int i = 0; i < logs.liquids.Count; i++)
                    if (logs.liquids[i].group.HasValue)
                    {
                        // The group is recorded whether or not the liquid has finished, so drugs
                        // in the same group can follow it below.
                        groupsChange.Add(logs.liquids[i].group.Value);
                        if (logs.liquids[i].schedule != null && logs.liquids[i].schedule.dateFinish.HasValue)
                        {
                            // A dateFinish equal to now counts as finished.
                            if (logs.liquids[i].schedule.dateFinish.Value <= now)
                            {
                                logs.liquids[i].repeal = true;
                                groupsRepeal.Add(logs.liquids[i].group.Value);
                            }
                            else
                                aply = false;
                        }
                        else
                            aply = false;
                    }

            if (logs.drugs != null && logs.drugs.Count > 0)
                for (int i = 0; i < logs.drugs.Count; i++)
                {
                    if (logs.drugs[i].group.HasValue)
                    {
                        // A drug whose group has at least one finished liquid is repealed with
                        // that group, whatever its own schedule. Example: a liquid in group 3 has
                        // ended and a drug in group 3 has no schedule. The drug is repealed and
                        // aply is unchanged.
                        if (groupsRepeal.Contains(logs.drugs[i].group.Value))
                        {
                            logs.drugs[i].repeal = true;
                            continue;
                        }
                        else if (groupsChange.Contains(logs.drugs[i].group.Value))
                        {
                            // The group has liquids but none has finished. The drug is not
                            // repealed and the log stays active, whatever the drug's own schedule
                            // says.
                            aply = false;
                            continue;
                        }
                    }
                    // Drugs without a group, and drugs whose group has no liquid, are judged only
                    // by their own schedule, just as liquids are.
                    if (logs.drugs[i].schedule != null && logs.drugs[i].schedule.dateFinish.HasValue)
                    {
                        if (logs.drugs[i].schedule.dateFinish.Value <= now)
                        {
                            logs.drugs[i].repeal = true;
                        }
                        else
                            aply = false;
                    }
                    else
                        aply = false;
                }

            if (aply)
                logs.repeal = true;
            return logs;
        }

        /// <summary>
        /// arg is Base64 of a length-prefixed FTProtocol; its datetime selects the monthly
        /// collection and bsonid the record. Ids in the record are encrypted with an Encryptor
        /// built from pass, which is disposed on return. A token that does not read or names no
        /// stored record gives null.
        /// </summary>
        public static ECPLib.Common.Patient.Models.CheckLog GetFromChiper(string arg, string pass = null)
        {
            // Convert.FromBase64String throws FormatException for text that is not Base64, and
            // that is not caught here. An unreadable protobuf payload becomes null inside
            // Deserialize instead.
            var proto = ProtoFTProtocol.Deserialize(Convert.FromBase64String(arg));
            if (proto == null)
                return null;
            // The token's timestamp becomes a name in the same yyyy_MM form as
            // MongoBase.CurrentCollectionName. A token therefore still finds its record after the
            // month has changed.
            var date = Converter.Int64ToDateTime(proto.datetime).ToString("yyyy_MM");
            using (var encryptor = new Encryptor(pass))
            {
                var info = Get(proto.bsonid, date);
                return info == null ? null : Encrypt(info, encryptor);
            }
        }

        /// <summary>
        /// Decodes a token the same way as GetFromChiper but does not touch the database. It
        /// returns null when the payload does not deserialize.
        /// </summary>
        public static ProtoFTProtocol.FTProtocol Deserialize(string arg)
        {
            return ProtoFTProtocol.Deserialize(Convert.FromBase64String(arg));
        }

        /// <summary>
        /// Looks up one CheckLog whose "id" field equals id. A null or empty collection name means
        /// the current month's collection. It returns null when the database is unavailable or
        /// nothing matches; with several matches, the first one the server returns wins.
        /// </summary>
        public static CheckLog Get(string id, string CollectionName)
        {
            if (string.IsNullOrEmpty(CollectionName))
                CollectionName = MongoBase.CurrentCollectionName;
            var collection = MongoBase.DB?.GetCollection<CheckLog>(CollectionName);
            if (collection != null)
            {
                var find = collection.Find(Builders<CheckLog>.Filter.Eq("id", id));
                // CountDocuments is a separate server round trip. The documents themselves are
                // fetched afterwards by ToList.
                if (find.CountDocuments() > 0)
                    return find.ToList().First();
            }
            return null;
        }
        /// <summary>
        /// Fetches every SetInfoPreparations whose _id is in ids. It returns null, not an empty
        /// list, when nothing matches or the database is unavailable. The ids go into the $in array
        /// as strings, so they match only _id values stored as strings.
        /// </summary>
        public static List<SetInfoPreparations> GetMany(List<string> ids, string CollectionName)
        {
            if (string.IsNullOrEmpty(CollectionName))
                CollectionName = MongoBase.CurrentCollectionName;
            var collection = MongoBase.DB?.GetCollection<SetInfoPreparations>(CollectionName);
            if (collection != null)
            {
                var find = collection.Find(new BsonDocument("_id", new BsonDocument("$in", new BsonArray(ids))));
                if (find.CountDocuments() > 0)
                    return find.ToList();
            }
            return null;
        }
        #region encrypt
        /// <summary>
        /// Encrypts the ids of a SetInfoPreparations in place and returns the same object. It
        /// covers the same fields in the same order as the CheckLog overload but calls the
        /// ADictionary helpers. Drug id and fpid are encrypted as strings when non-empty; warning
        /// and subject ids only when they parse as uint.
        /// </summary>
        public static SetInfoPreparations Encrypt(SetInfoPreparations answer, Encryptor service)
        {
            if (answer.drugs != null)
                for (int i = 0; i < answer.drugs.Count; i++)
                {
                    if (!string.IsNullOrEmpty(answer.drugs[i].id))
                        answer.drugs[i].id = service.EncryptBigId(answer.drugs[i].id);
                    if (!string.IsNullOrEmpty(answer.drugs[i].fpid))
                        answer.drugs[i].fpid = service.EncryptBigId(answer.drugs[i].fpid);
                }

            if (answer.warnings != null)
                for (int i = 0; i < answer.warnings.Count; i++)
                {
                    // A warning without a subjects list also keeps its own id unencrypted, because
                    // the id is handled only inside this check.
                    if (answer.warnings[i].subjects != null)
                    {
                        // An id that is not a uint stays as it is: "-1", "abc", or "4294967296",
                        // which is one past uint's maximum of 4294967295.
                        if (uint.TryParse(answer.warnings[i].id, out var warn))
                            answer.warnings[i].id = service.EncryptBigId(warn);
                        foreach (var item in answer.warnings[i].subjects)
                        {
                            if (uint.TryParse(item.drugkey, out var drugkey))
                                item.drugkey = service.EncryptBigId(drugkey);
                            if (uint.TryParse(item.subjectid, out var subjectid))
                                item.subjectid = service.EncryptBigId(subjectid);
                        }
                    }
                }

            // names and urls get only their keys encrypted; description, hinttype, literature and
            // outcome get keys and values. Each helper returns a new dictionary, which replaces
            // the field.
            if (answer.names != null)
                answer.names = EncryptADictionary(answer.names, EcryptPart.Key, service);
            if (answer.description != null)
                answer.description = EncryptADictionary(answer.description, EcryptPart.KeyValue, service);
            if (answer.hinttype != null)
                answer.hinttype = EncryptADictionary(answer.hinttype, EcryptPart.KeyValue, service);
            if (answer.literature != null)
                answer.literature = EncryptADictionary(answer.literature, EcryptPart.KeyValue, service);
            if (answer.urls != null)
                answer.urls = EncryptADictionary(answer.urls, EcryptPart.Key, service);
            if (answer.outcome != null)
                answer.outcome = EncryptADictionary(answer.outcome, EcryptPart.KeyValue, service);

            // The patient id is encrypted only when non-empty. Each disease, co-disease and
            // allergy entry has its id passed to EncryptBigId directly.
            if (answer.patient != null)
            {
                if (!string.IsNullOrEmpty(answer.patient.id))
                    answer.patient.id = service.EncryptBigId(answer.patient.id);

                if (answer.patient.disease != null)
                    for (int i = 0; i < answer.patient.disease.Count; i++)
                        answer.patient.disease[i].id = service.EncryptBigId(answer.patient.disease[i].id);
                if (answer.patient.co_disease != null)
                    for (int i = 0; i < answer.patient.co_disease.Count; i++)
                        answer.patient.co_disease[i].id = service.EncryptBigId(answer.patient.co_disease[i].id);
                if (answer.patient.allergy != null)
                    for (int i = 0; i < answer.patient.allergy.Count; i++)
                        answer.patient.allergy[i].id = service.EncryptBigId(answer.patient.allergy[i].id);
            }
            return answer;
        }
        /// <summary>
        /// Same walk as the SetInfoPreparations overload, over a CheckLog, using the Dictionary
        /// helpers. A field added to one overload has to be added to the other as well.
        /// </summary>
        public static CheckLog Encrypt(CheckLog answer, Encryptor service)
        {
            if (answer.drugs != null)
                for (int i = 0; i < answer.drugs.Count; i++)
                {
                    if (!string.IsNullOrEmpty(answer.drugs[i].id))
                        answer.drugs[i].id = service.EncryptBigId(answer.drugs[i].id);
                    if (!string.IsNullOrEmpty(answer.drugs[i].fpid))
                        answer.drugs[i].fpid = service.EncryptBigId(answer.drugs[i].fpid);
                }

            if (answer.warnings != null)
                for (int i = 0; i < answer.warnings.Count; i++)
                {
                    if (answer.warnings[i].subjects != null)
                    {
                        if (uint.TryParse(answer.warnings[i].id, out var warn))
                            answer.warnings[i].id = service.EncryptBigId(warn);
                        foreach (var item in answer.warnings[i].subjects)
                        {
                            if (uint.TryParse(item.drugkey, out var drugkey))
                                item.drugkey = service.EncryptBigId(drugkey);
                            if (uint.TryParse(item.subjectid, out var subjectid))
                                item.subjectid = service.EncryptBigId(subjectid);
                        }
                    }
                }

            if (answer.names != null)
                answer.names = EncryptDictionary(answer.names, EcryptPart.Key, service);
            if (answer.description != null)
                answer.description = EncryptDictionary(answer.description, EcryptPart.KeyValue, service);
            if (answer.hinttype != null)
                answer.hinttype = EncryptDictionary(answer.hinttype, EcryptPart.KeyValue, service);
            if (answer.literature != null)
                answer.literature = EncryptDictionary(answer.literature, EcryptPart.KeyValue, service);
            if (answer.urls != null)
                answer.urls = EncryptDictionary(answer.urls, EcryptPart.Key, service);
            if (answer.outcome != null)
                answer.outcome = EncryptDictionary(answer.outcome, EcryptPart.KeyValue, service);

            if (answer.patient != null)
            {
                if (!string.IsNullOrEmpty(answer.patient.id))
                    answer.patient.id = service.EncryptBigId(answer.patient.id);

                if (answer.patient.disease != null)
                    for (int i = 0; i < answer.patient.disease.Count; i++)
                        answer.patient.disease[i].id = service.EncryptBigId(answer.patient.disease[i].id);
                if (answer.patient.co_disease != null)
                    for (int i = 0; i < answer.patient.co_disease.Count; i++)
                        answer.patient.co_disease[i].id = service.EncryptBigId(answer.patient.co_disease[i].id);
                if (answer.patient.allergy != null)
                    for (int i = 0; i < answer.patient.allergy.Count; i++)
                        answer.patient.allergy[i].id = service.EncryptBigId(answer.patient.allergy[i].id);
            }
            return answer;
        }
        /// <summary>
        /// Builds a new dictionary and leaves the input unchanged. The chosen part of an entry is
        /// encrypted only if it parses as uint; otherwise the entry is copied as is. Example with
        /// KeyValue: {"12": "x"} becomes {EncryptBigId(12): "x"}. An unlisted part value returns
        /// null. Add throws ArgumentException if two entries end up with the same key after
        /// encryption.
        /// </summary>
        public static Dictionary<string, string> EncryptDictionary(Dictionary<string, string> dictionary, EcryptPart part, Encryptor service)
        {
            var retVal = new Dictionary<string, string>(dictionary.Count);
            switch (part)
            {
                case EcryptPart.Key:
                    foreach (var item in dictionary)
                        if (uint.TryParse(item.Key, out var drugkey))
                            retVal.Add(service.EncryptBigId(drugkey), item.Value);
                        else
                            retVal.Add(item.Key, item.Value);
                    return retVal;
                case EcryptPart.Value:
                    foreach (var item in dictionary)
                        if (uint.TryParse(item.Value, out var subjectid))
                            retVal.Add(item.Key, service.EncryptBigId(subjectid));
                        else
                            retVal.Add(item.Key, item.Value);
                    return retVal;
                case EcryptPart.KeyValue:
                    // Both are set for every entry before Add, so their initial nulls never reach
                    // the result.
                    string key = null, value = null;
                    foreach (var item in dictionary)
                    {
                        if (uint.TryParse(item.Key, out var drugkeyKV))
                            key = service.EncryptBigId(drugkeyKV);
                        else
                            key = item.Key;
                        if (uint.TryParse(item.Value, out var subjectidKV))
                            value = service.EncryptBigId(subjectidKV);
                        else
                            value = item.Value;
                        retVal.Add(key, value);
                    }
                    return retVal;
                default:
                    return null;
            }
        }
        /// <summary>
        /// Same rules as the string overload, but each value is a list. Value and KeyValue build a
        /// fresh list for each entry, encrypting each element that parses as uint; a null list
        /// stays null. In Key mode the result holds the same list objects as the input, so changing
        /// one changes the other.
        /// </summary>
        public static Dictionary<string, List<string>> EncryptDictionary(Dictionary<string, List<string>> dictionary, EcryptPart part, Encryptor service)
        {
            var retVal = new Dictionary<string, List<string>>(dictionary.Count);
            List<string> temp;
            switch (part)
            {
                case EcryptPart.Key:
                    foreach (var item in dictionary)
                        if (uint.TryParse(item.Key, out var drugkey))
                            retVal.Add(service.EncryptBigId(drugkey), item.Value);
                        else
                            retVal.Add(item.Key, item.Value);
                    return retVal;
                case EcryptPart.Value:
                    foreach (var item in dictionary)
                    {
                        if (item.Value != null)
                        {
                            temp = new List<string>();
                            foreach (var item1 in item.Value)
                                if (uint.TryParse(item1, out var subjectid))
                                    temp.Add(service.EncryptBigId(subjectid));
                                else
                                    temp.Add(item1);
                        }
                        else
                            temp = null;
                        retVal.Add(item.Key, temp);
                    }
                    return retVal;
                case EcryptPart.KeyValue:
                    string key;
                    foreach (var item in dictionary)
                    {
                        if (uint.TryParse(item.Key, out var drugkeyKV))
                            key = service.EncryptBigId(drugkeyKV);
                        else
                            key = item.Key;
                        if (item.Value != null)
                        {
                            temp = new List<string>();
                            foreach (var item1 in item.Value)
                                if (uint.TryParse(item1, out var subjectidKV))
                                    temp.Add(service.EncryptBigId(subjectidKV));
                                else
                                    temp.Add(item1);
                        }
                        else
                            temp = null;
                        retVal.Add(key, temp);
                    }
                    return retVal;
                default:
                    return null;
            }
        }

        /// <summary>
        /// ADictionary version of the string-to-string helper, with the same rules: only
        /// uint-parsable parts are encrypted, the input is untouched, and an unlisted part gives
        /// null. The result is created with the input's Count as its capacity.
        /// </summary>
        public static ADictionary<string, string> EncryptADictionary(ADictionary<string, string> dictionary, EcryptPart part, Encryptor service)
        {
            var retVal = new ADictionary<string, string>(dictionary.Count);
            switch (part)
            {
                case EcryptPart.Key:
                    foreach (var item in dictionary)
                        if (uint.TryParse(item.Key, out var drugkey))
                            retVal.Add(service.EncryptBigId(drugkey), item.Value);
                        else
                            retVal.Add(item.Key, item.Value);
                    return retVal;
                case EcryptPart.Value:
                    foreach (var item in dictionary)
                        if (uint.TryParse(item.Value, out var subjectid))
                            retVal.Add(item.Key, service.EncryptBigId(subjectid));
                        else
                            retVal.Add(item.Key, item.Value);
                    return retVal;
                case EcryptPart.KeyValue:
                    string key = null, value = null;
                    foreach (var item in dictionary)
                    {
                        if (uint.TryParse(item.Key, out var drugkeyKV))
                            key = service.EncryptBigId(drugkeyKV);
                        else
                            key = item.Key;
                        if (uint.TryParse(item.Value, out var subjectidKV))
                            value = service.EncryptBigId(subjectidKV);
                        else
                            value = item.Value;
                        retVal.Add(key, value);
                    }
                    return retVal;
                default:
                    return null;
            }
        }
        /// <summary>
        /// ADictionary version of the list-valued helper. Lists are rebuilt in Value and KeyValue
        /// modes, shared with the input in Key mode, and null lists stay null.
        /// </summary>
        public static ADictionary<string, List<string>> EncryptADictionary(ADictionary<string, List<string>> dictionary, EcryptPart part, Encryptor service)
        {
            var retVal = new ADictionary<string, List<string>>(dictionary.Count);
            List<string> temp;
            switch (part)
            {
                case EcryptPart.Key:
                    foreach (var item in dictionary)
                        if (uint.TryParse(item.Key, out var drugkey))
                            retVal.Add(service.EncryptBigId(drugkey), item.Value);
                        else
                            retVal.Add(item.Key, item.Value);
                    return retVal;
                case EcryptPart.Value:
                    foreach (var item in dictionary)
                    {
                        if (item.Value != null)
                        {
                            temp = new List<string>();
                            foreach (var item1 in item.Value)
                                if (uint.TryParse(item1, out var subjectid))
                                    temp.Add(service.EncryptBigId(subjectid));
                                else
                                    temp.Add(item1);
                        }
                        else
                            temp = null;
                        retVal.Add(item.Key, temp);
                    }
                    return retVal;
                case EcryptPart.KeyValue:
                    string key;
                    foreach (var item in dictionary)
                    {
                        if (uint.TryParse(item.Key, out var drugkeyKV))
                            key = service.EncryptBigId(drugkeyKV);
                        else
                            key = item.Key;
                        if (item.Value != null)
                        {
                            temp = new List<string>();
                            foreach (var item1 in item.Value)
                                if (uint.TryParse(item1, out var subjectidKV))
                                    temp.Add(service.EncryptBigId(subjectidKV));
                                else
                                    temp.Add(item1);
                        }
                        else
                            temp = null;
                        retVal.Add(key, temp);
                    }
                    return retVal;
                default:
                    return null;
            }
        }
        #endregion
    }
    /// <summary>
    /// Turns the token message to and from bytes with protobuf-net. Serialize writes a Base128
    /// length prefix tagged with field number 1 in front of the message. Deserialize reads with the
    /// same prefix style and field number, so the two must stay in step or tokens will not read.
    /// </summary>
    public static class ProtoFTProtocol
    {
        [ProtoBuf.ProtoContract]
        public class FTProtocol
        {
            /// <summary>
            /// Field numbers 1 and 2 are the wire contract. Changing them makes existing tokens
            /// unreadable.
            /// </summary>
            [ProtoBuf.ProtoMember(1)]
            public Int64 datetime { get; set; }
            [ProtoBuf.ProtoMember(2)]
            public String bsonid { get; set; }
        }
        /// <summary>
        /// Returns the length-prefixed bytes, or null on any serialization error instead of
        /// throwing.
        /// </summary>
        public static byte[] Serialize(FTProtocol item)
        {
            byte[] data = null;
            try
            {
                using (var memoryStream = new System.IO.MemoryStream())
                {
                    ProtoBuf.Serializer.SerializeWithLengthPrefix(memoryStream, item, ProtoBuf.PrefixStyle.Base128, 1);
                    data = memoryStream.ToArray();
                }
                return data;
            }
            catch
            {
                return null;
            }
        }
        public static FTProtocol Deserialize(byte[] message)
        {
            var stat = new FTProtocol();
            using (var memoryStream = new System.IO.MemoryStream(message))
                try
                {
                    // Any exception while reading, such as a bad prefix or truncated data, turns
                    // the result into null. GetFromChiper depends on that to return null for a bad
                    // token.
                    stat = ProtoBuf.Serializer.DeserializeWithLengthPrefix<FTProtocol>(memoryStream, ProtoBuf.PrefixStyle.Base128, 1);
                }
                catch
                {
                    stat = null;
                }
            return stat;
        }
    }
}
