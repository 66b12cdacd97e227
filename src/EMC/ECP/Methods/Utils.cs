/*
 * Helpers for a prescribing service. They clean drug-name strings, match id sets exactly, copy
 * same-named properties by reflection, compute course end dates and map sex aliases, and wrap
 * calls to the UMKB core API. Big ids carry a library number and an in-library id as lib *
 * Libs._Base + id, split with division and modulo, and an Encryptor turns them into outward-facing
 * strings and back. The GetMNNAsync overloads decrypt or parse their input into uint big ids, then
 * all reach one overload that walks the semantic graph in up to two hops. ParseDrags turns
 * free-text prescriptions into Drug objects, gathers every big id it meets in one set, then
 * resolves durations and display names in two batched follow-up calls. Public entry points that
 * return a response object catch exceptions and report them as a "500" error alert; the rest let
 * them propagate.
 */
using ECPLib.Common.Drugs.Models;
using ECPLib.Common.General.Models;
using ECPLib.Common.Patient.Models;
using ValteVik.EMC.ECP.Models;
using ValteVik.EMC.ECP.Models.MIS;
using SMCommonUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using UMKBCryptography;
using UMKBCoreAPI.Models.Api.Requests.Anj;
using UMKBCoreAPI.Models.Api.Requests.Pars;
using UMKBCoreAPI.Models.Api.Requests.Umkb;
using UMKBCoreAPI.Models.Api.Responses;
using UMKBCoreAPI.Models.Api.Responses.Anj;
using UMKBCoreAPI.Models.Api.Responses.Pars;
using UMKBCoreAPI.Models.Api.Responses.Shared;
using UMKBCoreAPI.Models.Api.Responses.Umkb;
using UMKBCoreAPI.Models.Enums;
using ValteVik.EMC.ECP.ECPConstants.Enums;
using Drug = ECPLib.Common.Drugs.Models.Drug;
using Patient = ECPLib.Common.Patient.Models.Patient;
using Schedule = ECPLib.Common.Drugs.Models.Schedule;
using Calc = ECPLib.Common.Drugs.Models.Calc;

namespace ValteVik.EMC.ECP.Methods
{
    /// <summary>
    /// Общие методы
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Очистка названий лекарств
        /// </summary>
        /// <param name="e">Очищаемая строка</param>
        /// <returns>Результирующая строка</returns>
        public static string ClearingNames(string e)
        {
            // "&quot;" is removed before tag stripping. Then every character except Latin and
            // Cyrillic letters, digits, plus, hyphen, dot and whitespace is dropped. ё and Ё are
            // listed separately because they lie outside the а-я range. A null argument throws.
            return System.Text.RegularExpressions.Regex.Replace(StringServices.BetweenTagRemove(e.Replace("&quot;", string.Empty)), "([^a-zA-Zа-яА-ЯёЁ+0-9-\\.\\s])", string.Empty);
        }

        /// <summary>
        /// Очистка научные названий лекарств
        /// </summary>
        /// <param name="e">Очищаемая строка</param>
        /// <returns>Результирующая строка</returns>
        public static string ClearingFPNames(string e)
        {
            // Unlike ClearingNames, parentheses are kept and "&quot;" is not removed first.
            return System.Text.RegularExpressions.Regex.Replace(StringServices.BetweenTagRemove(e), "([^a-zA-Zа-яА-ЯёЁ+.()0-9-\\.\\s])", string.Empty);
        }

        /// <summary>
        /// Точное сравнение массивов
        /// </summary>
        /// <param name="WarningDrugs">Список массивов для проверки</param>
        /// <param name="ids">Массив для сравнения</param>
        /// <returns>Найденные ключи массива</returns>
        public static string CheckExactMatchDrug(Dictionary<string, HashSet<string>> WarningDrugs, HashSet<string> ids)
        {
            // Returns the key of the first set that holds exactly the same elements as ids, in
            // dictionary enumeration order. SetEquals ignores element order and duplicates, so an
            // empty ids matches only an empty set.
            foreach (var d in WarningDrugs)
            {
                if (d.Value.SetEquals(ids))
                    return d.Key;
            }

            // No matching set, including an empty dictionary, gives null rather than an empty key.
            return null;
        }

        /// <summary>
        /// Точное сравнение массивов интов
        /// </summary>
        /// <param name="WarningDrugs">Список массивов для проверки</param>
        /// <param name="ids">Массив для сравнения</param>
        /// <returns>Найденные ключи массива</returns>
        public static string CheckExactMatchDrug(Dictionary<string, HashSet<uint>> WarningDrugs, HashSet<uint> ids)
        {
            // Same exact-set rule as the string overload, applied to numeric ids; the first equal
            // set in enumeration order wins.
            foreach (var d in WarningDrugs)
            {
                if (d.Value.SetEquals(ids))
                    return d.Key;
            }

            // Null signals that no set matched.
            return null;
        }

        /// <summary>
        /// Точное сравнение массивов LIST
        /// </summary>
        /// <param name="WarningDrugs">Список массивов для проверки</param>
        /// <param name="ids">Массив для сравнения</param>
        /// <returns>Найдены ли совпадения</returns>
        public static bool CheckExactMatchDrug(List<HashSet<string>> WarningDrugs, HashSet<string> ids)
        {
            // Only tells whether any set in the list equals ids; it does not say which one
            // matched.
            foreach (var d in WarningDrugs)
            {
                if (d.SetEquals(ids))
                    return true;
            }

            // Also the result for an empty list.
            return false;
        }

        /// <summary>
        /// HTML декодирование
        /// </summary>
        /// <param name="value">Строка для перекодирования</param>
        /// <returns>Результирующая строка</returns>
        public static string HtmlDecode(string value)
        {
            // Turns HTML entities such as "&amp;" or "&quot;" back into their characters, unlike
            // ClearingNames, which strips "&quot;" outright.
            return System.Net.WebUtility.HtmlDecode(value);
        }

        #region StandartMethods

        /// <summary>
        /// Установка данных протокола для списка лекарств
        /// </summary>
        /// <param name="drugs">Список лекарств</param>
        /// <param name="collection">Значение для proto_date</param>
        /// <param name="protocol">Протокол</param>
        /// <param name="liquid">Значение признака liquid</param>
        /// <returns>Список лекарств с данными протокола</returns>
        public static List<Drug> SetProtocol (List<Drug> drugs, string collection, string protocol, bool liquid)
        {
            // A null list passes straight through as null; an empty list comes back unchanged.
            if (drugs == null) return null;

            // The Drug objects are changed in place and the same list instance is returned, so
            // callers that hold the list see the new protocol data without using the return value.
            for (int i = 0; i < drugs.Count; i++)
            {
                drugs[i].proto = protocol;
                drugs[i].proto_date = collection;
                // proto_key takes the drug's key as it is at this moment, keeping the protocol
                // tied to the key the drug had when the protocol was set.
                drugs[i].proto_key = drugs[i].key;
                drugs[i].liquid = liquid;
            }
            return drugs;
        }

        /// <summary>
        /// Копирование одноимённых свойств объекта в новый экземпляр типа T
        /// </summary>
        /// <param name="myobj">Исходный объект</param>
        /// <typeparam name="T">Целевой тип</typeparam>
        /// <returns>Новый экземпляр типа T</returns>
        public static T Cast<T> (this Object myobj)
        {
            // Calling this on null throws at GetType, because the method reads the runtime type of
            // the source.
            Type objectType = myobj.GetType();
            Type target = typeof(T);
            // The false argument allows only a public parameterless constructor, so T must have
            // one or CreateInstance throws.
            var instance = Activator.CreateInstance(target, false);
            // GetMembers returns public members only, so private properties are neither read nor
            // written.
            var sourceProperties = from source in objectType.GetMembers().ToList()
                    where source.MemberType == System.Reflection.MemberTypes.Property
                    select source;
            var targetProperties = from source in target.GetMembers().ToList()
                    where source.MemberType == System.Reflection.MemberTypes.Property
                    select source;
            // Target properties are kept only when the source has a property of the same name;
            // types are not compared at this point.
            var members = targetProperties.Where(memberInfo => sourceProperties.Select(c => c.Name)
               .ToList().Contains(memberInfo.Name)).ToList();
            System.Reflection.PropertyInfo propertyInfo;
            object value;
            foreach (var memberInfo in members)
            {
                // A target property without a setter, or one whose type cannot take the source
                // value, makes SetValue throw, and the copy is abandoned.
                propertyInfo = typeof(T).GetProperty(memberInfo.Name);
                // Values are assigned as they are, so reference-type properties end up shared
                // between the source and the new object.
                value = myobj.GetType().GetProperty(memberInfo.Name).GetValue(myobj, null);
                propertyInfo.SetValue(instance, value, null);
            }

            // Target properties with no same-named source property keep their default values.
            return (T)instance;
        }

        /// <summary>
        /// Извлечение большого идентификатора
        /// </summary>
        /// <param name="code">Код</param>
        /// <param name="lib">Библиотека</param>
        /// <param name="KeyIdbycode">Ключ для запроса (GetIdByCode)</param>
        /// <returns>Большой идентификатор</returns>
        public static ulong KeyUlongId(string code, uint lib, string KeyIdbycode)
        {
            // A null or empty code fails before any request is made.
            if (string.IsNullOrEmpty(code))
                throw new Exception("Common.KeyUlongId: key should not be NULL");

            try
            {
                // One code and one library go in, and only long ids are asked for; lib is narrowed
                // to ushort because the request takes ushort library numbers.
                var resp = CoreApi.UmkbApi.Umkb.GetIdByCode(new RequestGetIdByCode()
                {
                    Codes = new List<string> { code },
                    Libs = new List<ushort> { (ushort)lib },
                    Key = KeyIdbycode,
                    ResponseIDType = ResponseTypeID.LongIdOnly
                });
                // Each level of the nested result is checked for null and emptiness before the
                // first long id of the first code is taken.
                if (resp != null && resp.LongIds != null && resp.LongIds.Count > 0 && resp.LongIds[0] != null && resp.LongIds[0].Count > 0)
                    return resp.LongIds[0][0].LongId;

                // This throw sits inside the try, so the catch below wraps it again and the
                // message ends up with the prefix twice.
                throw new Exception("Common.KeyUlongId: key not found");
            }
            catch (Exception ex)
            {
                // All failures, API errors included, reach the caller as a plain Exception
                // carrying only the message; the original exception type and stack trace are
                // dropped.
                throw new Exception("Common.KeyUlongId: " + ex.Message);
            }
        }

        /// <summary>
        /// Текст предупреждения
        /// </summary>
        public class CautionIdText
        {
            /// <summary>
            /// Идентификатор
            /// </summary>
            public string id { get; set; }

            /// <summary>
            /// Текст
            /// </summary>
            public string text { get; set; }
        }

        /// <summary>
        /// Извлечение текста предупреждения
        /// </summary>
        /// <param name="internalLogicData">Внутренние логические параметры</param>
        /// <param name="id">идентификатор предупреждения</param>
        /// <returns>Полный класс предупреждения</returns>
        public static CautionIdText CautionText(InternalLogicData internalLogicData, uint id)
        {
            // Looks the message up by its numeric id; the id is encrypted for the caller while the
            // text is returned as stored. A missing id gives null, and a null internalLogicData
            // throws.
            if (internalLogicData.InterfaceMessages.ContainsKey(id))
                return new CautionIdText()
                {
                    id = internalLogicData.Service.EncryptBigId(id),
                    text = internalLogicData.InterfaceMessages[id]
                };

            return null;
        }
        #endregion

        #region MNN

        /// <summary>
        /// Класс для GetMNN
        /// </summary>
        public class IdsList
        {
            /// <summary>
            /// Ключ для запроса к graph
            /// </summary>
            public string key { get; set; }

            /// <summary>
            /// Устаревшее поле
            /// </summary>
            public string authkey { get; set; }

            /// <summary>
            /// Идентификаторы для которых ищется мнн
            /// </summary>
            public List<string> ids { get; set; }

            /// <summary>
            /// Локаль
            /// </summary>
            public string active_language { get; set; } = "ru";
        }

        /// <summary>
        /// Класс ответа для GetMNN
        /// </summary>
        public class GetMNNResponse
        {
            /// <summary>
            /// Ошибка в ходе запроса
            /// </summary>
            public Alert alert { get; set; } = new Alert() { Code = "200", Level = "success" };

            /// <summary>
            /// Результат запроса
            /// </summary>
            public Dictionary<string, IdName> mnn { get; set; } = new Dictionary<string, IdName>();
        }

        /// <summary>
        /// Класс отдачи данных об имении
        /// </summary>
        public class IdName
        {
            /// <summary>
            /// Идентификатор
            /// </summary>
            public string id { get; set; }

            /// <summary>
            /// Имя
            /// </summary>
            public string name { get; set; }
        }

        /// <summary>
        /// Получение МНН кода на сервисе 
        /// </summary>
        /// <param name="idsList">Данные для запроса</param>
        /// <param name="service">Кодировщик</param>
        /// <param name="KeyGraph">Ключ для запроса к graph</param>
        /// <returns>Ответ с найденными МНН</returns>
        public static async System.Threading.Tasks.Task<GetMNNResponse> GetMNNAsync(IdsList idsList, Encryptor service, string KeyGraph)
        {
            // The response starts as a "200" success with an empty mnn map, so an empty id list
            // yields success with no entries.
            GetMNNResponse response = new GetMNNResponse();
            try
            {
                // A null idsList throws here, inside the try, and so becomes a "500" alert instead
                // of escaping.
                var result = await GetMNNAsync(idsList.ids, service, idsList.active_language, KeyGraph);

                // Both the requested id and the resolved MNN id are re-encrypted, so the caller
                // sees encrypted ids on both sides of each entry.
                response.mnn = result.ToDictionary(
                    x => service.EncryptBigId(x.Key),
                    v => new IdName() { id = service.EncryptBigId(v.Value.id), name = v.Value.name });
            }
            catch (Exception ex)
            {
                // mnn is assigned only after the whole call succeeds, so on error it stays empty
                // and the alert carries the exception message.
                response.alert = new Alert() { Code = "500", Message = ex.Message, Level = "error" };
            }

            return response;
        }

        /// <summary>
        /// Результат получения МНН
        /// </summary>
        public class MnnResult
        {
            /// <summary>
            /// Идентификатор
            /// </summary>
            public uint id { get; set; }

            /// <summary>
            /// Название
            /// </summary>
            public string name { get; set; }
        }

        /// <summary>
        /// Получение МНН кода на сервисе 
        /// </summary>
        /// <param name="DrugIds">Идентификаторы DV TN MNN</param>
        /// <param name="service">Кодировщик</param>
        /// <param name="Locale">Локаль</param>
        /// <param name="KeyGraph">Ключ для запроса к graph</param>
        /// <returns>Словарь найденных МНН по идентификатору</returns>
        public static async System.Threading.Tasks.Task<Dictionary<uint, MnnResult>> GetMNNAsync(List<string> DrugIds, Encryptor service, string Locale, string KeyGraph)
        {
            // Null or empty input returns an empty map without calling the service.
            if (DrugIds == null || DrugIds.Count == 0)
                return new Dictionary<uint, MnnResult>();

            List<uint> drugIds = new List<uint>();
            foreach (string item in DrugIds)
            {
                // Every entry must be an encrypted big id; decryption is the only step between the
                // caller's strings and the uint overload.
                drugIds.Add(service.DecryptBigId(item));
            }
            // Hands the decoded ids to the graph-walking overload; the keys of its result are
            // those decoded ids.
            return await GetMNNAsync(drugIds, Locale, KeyGraph);
        }

        /// <summary>
        /// Получение МНН кода на сервисе 
        /// </summary>
        /// <param name="Drugs">Идентификаторы DV TN MNN</param>
        /// <param name="Locale">Локаль</param>
        /// <param name="KeyGraph">Ключ для запроса к graph</param>
        /// <returns>Список лекарств с заполненными МНН</returns>
        public static async System.Threading.Tasks.Task<List<Drug>> GetMNNAsync(List<Drug> Drugs, string Locale, string KeyGraph)
        {
            // Null or empty lists come back as they are.
            if (Drugs == null || Drugs.Count == 0)
                return Drugs;

            List<uint> drugIds = new List<uint>();
            for (int counter = 0; counter < Drugs.Count; counter++)
            {
                // Drugs whose id is not a plain decimal uint are skipped silently here, unlike the
                // string-list overload, which throws.
                if (uint.TryParse(Drugs[counter].id, out uint drug_id))
                    drugIds.Add(drug_id);
            }

            // A single graph lookup covers all drugs in the list.
            Dictionary<uint, MnnResult> result = await GetMNNAsync(drugIds, Locale, KeyGraph);

            // The result has an entry for every id sent, because the graph overload seeds each id
            // with itself, so every parsed drug matches. A drug with no MNN link gets its own id
            // as mnnid and a null or own name.
            for (int counter = 0; counter < Drugs.Count; counter++)
            {
                if (uint.TryParse(Drugs[counter].id, out uint drug_id) && result.ContainsKey(drug_id))
                {
                    // mnnid is written as a decimal string, not encrypted.
                    Drugs[counter].mnnid = result[drug_id].id.ToString();
                    Drugs[counter].mnnname = result[drug_id].name;
                }
            }

            return Drugs;
        }

        /// <summary>
        /// Получение МНН кода на сервисе 
        /// </summary>
        /// <param name="DrugIds">Идентификаторы DV TN MNN</param>
        /// <param name="Locale">Локаль</param>
        /// <param name="KeyGraph">Ключ для запроса к graph</param>
        /// <returns>Словарь найденных МНН по идентификатору</returns>
        public static async System.Threading.Tasks.Task<Dictionary<uint, MnnResult>> GetMNNAsync(List<string> DrugIds, string Locale, string KeyGraph)
        {
            // Null or empty input returns an empty map.
            if (DrugIds == null || DrugIds.Count == 0)
                return new Dictionary<uint, MnnResult>();

            List<uint> drugIds = new List<uint>();
            for (int counter = 0; counter < DrugIds.Count; counter++)
            {
                // Every entry must parse as a decimal uint; for example "abc" at position 2 stops
                // the call with "index 2 of the id list is not correct".
                if (uint.TryParse(DrugIds[counter], out uint drug_id))
                {
                    drugIds.Add(drug_id);
                }
                else
                {
                    throw new Exception($"index {counter} of the id list is not correct");
                }
            }

            // The parsed ids go to the uint overload, which does the graph work.
            return await GetMNNAsync(drugIds, Locale, KeyGraph);
        }

        /// <summary>
        /// Получение МНН кода на сервисе 
        /// </summary>
        /// <param name="DrugIds">Идентификаторы DV TN MNN</param>
        /// <param name="Locale">Локаль</param>
        /// <param name="KeyGraph">Ключ для запроса к graph</param>
        /// <returns>Словарь найденных МНН по идентификатору</returns>
        public static async System.Threading.Tasks.Task<Dictionary<uint, MnnResult>> GetMNNAsync(List<uint> DrugIds, string Locale, string KeyGraph)
        {
            // result maps each requested id to its MnnResult; the seed id equals the request, so
            // ids with no graph link come back pointing at themselves.
            Dictionary<uint, MnnResult> result = new Dictionary<uint, MnnResult>();
            if (DrugIds == null || DrugIds.Count == 0)
                return result;

            // Collects display names from both graph responses, keyed by big id.
            Dictionary<uint, string> names = new Dictionary<uint, string>();
            // Maps the string form of every id in the chain, requested ids and DV ids found in the
            // first hop, back to the requested id it came from, so the second hop can update the
            // right result entry.
            Dictionary<string, uint> last_new = new Dictionary<string, uint>();

            // Ids from the TN library need an extra hop before the second graph request.
            HashSet<string> tns = new HashSet<string>();
            foreach (uint drugId in DrugIds)
            {
                // Duplicate ids in the input are stored once.
                if (!result.ContainsKey(drugId))
                    result.Add(drugId, new MnnResult() { id = drugId }); 

                string it_string = drugId.ToString();
                if (!last_new.ContainsKey(it_string)) last_new.Add(it_string, drugId);

                // Integer division gives the library number; for example 3 * Libs._Base + 17
                // yields library 3.
                uint lib = drugId / (uint)Libs._Base;
                if ((uint)Libs.TN == lib)
                    tns.Add(drugId.ToString());
            }
            if (tns.Count > 0)
            {
                // Получаем DV TN
                ResponseGetSemanticBigId dvs = await CoreApi.UmkbApi.UmkbAsync.GetSemanticBigId(GraphRequest.DVFromTN(tns, Locale, KeyGraph));
                // A missing Alert counts as success; only a non-"200" code aborts.
                if (dvs.Alert != null && dvs.Alert.Code != "200")
                    throw new Exception("Core.GetSemanticBigId: " + dvs.Alert.Message);

                if (dvs.Graph == null)
                    throw new Exception("Core.GetSemanticBigId: Return NULL");

                // Merges the new names into the accumulated map; on a duplicate key g.Last() keeps
                // the value from the newer response.
                names = names.Concat(dvs.Names).GroupBy(kvp => kvp.Key, kvp => kvp.Value).ToDictionary(g => g.Key, g => g.Last());

                // Each non-name edge IdA→IdB links a requested TN id to a DV id. The DV is
                // registered in last_new under the same original request unless it is already
                // there, for example because it was requested directly.
                foreach (PlexBigId one in dvs.Graph)
                {
                    if ((int)PlexBigIdTypes.Name == one.Type) continue;

                    string id = one.IdB.ToString();
                    if (!last_new.ContainsKey(id))
                    {
                        last_new.Add(id, last_new[one.IdA.ToString()]);
                    }
                    // IdA must be one of the requested ids or the indexer throws; if a TN has
                    // several edges, the last one processed wins.
                    result[one.IdA].id = one.IdB;
                }
            }
            // The second hop covers every key of last_new, the requested ids plus the DV ids from
            // the first hop.
            ResponseGetSemanticBigId gndv = await CoreApi.UmkbApi.UmkbAsync.GetSemanticBigId(GraphRequest.GNDVFromDV(last_new.Keys, Locale, KeyGraph));
            if (gndv.Alert != null && gndv.Alert.Code != "200")
                throw new Exception("Core.GetSemanticBigId: " + gndv.Alert.Message);

            if (gndv.Graph == null)
                throw new Exception("Core.GetSemanticBigId: Return NULL");

            // Same merge as after the first hop: names from this response win on duplicate keys.
            names = names.Concat(gndv.Names).GroupBy(kvp => kvp.Key, kvp => kvp.Value).ToDictionary(g => g.Key, g => g.Last());
            foreach (PlexBigId one in gndv.Graph)
            {
                if ((int)PlexBigIdTypes.Name == one.Type) continue;
                // The edge's source is traced back through last_new to the original request, whose
                // id is overwritten. Trace: request tn; first hop tn→dv sets last_new[dv]=tn and
                // result[tn].id=dv; here dv→gn sets result[tn].id=gn.
                result[last_new[one.IdA.ToString()]].id = one.IdB;
            }

            // Names are looked up by the final id; an entry whose id has no name keeps a null
            // name.
            foreach (var rm in result)
            {
                if (names.ContainsKey(rm.Value.id))
                {
                    rm.Value.name = names[rm.Value.id];
                }
            }

            return result;
        }
        #endregion

        /// <summary>
        /// Конвертация типа из Drug в Schedule Interval
        /// </summary>
        /// <param name="ScheduleItem">Тип из МИС</param>
        /// <returns>Тип из Плагина</returns>
        public static Interval Converting(ScheduleItem ScheduleItem)
        {
            // A null item maps to null.
            if (ScheduleItem == null)
                return null;

            // unit_1 becomes timesx and value_1 becomes x through Convert.ToInt32, which throws on
            // a value it cannot convert.
            return new Interval()
            {
                type = ScheduleItem.type,
                timesx = ScheduleItem.unit_1,
                x = Convert.ToInt32(ScheduleItem.value_1),
            };
        }

        /// <summary>
        /// Конвертация типа из Drug в Schedule Interval
        /// </summary>
        /// <param name="ScheduleItems">Тип из МИС</param>
        /// <returns>Тип из Плагина</returns>
        public static List<Interval> Converting(List<ScheduleItem> ScheduleItems)
        {
            // A null list maps to null, not to an empty list.
            if (ScheduleItems == null)
                return null;

            List<Interval> res = new List<Interval>();
            foreach (ScheduleItem one in ScheduleItems)
            {
                // Null items in the source become null entries in the result, keeping positions
                // aligned.
                res.Add(Converting(one));
            }

            return res;
        }

        /// <summary>
        /// Проверка типа лекарства
        /// </summary>
        /// <param name="type">Исходный тип</param>
        /// <returns>TN или DV, иначе null</returns>
        public static string DrugType(string type)
        {
            // Null or empty input gives null.
            if (string.IsNullOrEmpty(type))
                return null;

            // The comparison is case-insensitive through ToUpper: "tn" gives "TN", "Dv" gives
            // "DV", and anything else gives null.
            type = type.ToUpper();
            if (type != "TN" && type != "DV")
                type = null;

            return type;
        }

        #region ParseDrugs

        /// <summary>
        /// Режим обработки строки
        /// </summary>
        public class ParseRequest
        {
            /// <summary>
            /// Ключ для запроса к Parser
            /// </summary>
            public string key { get; set; }

            /// <summary>
            /// Устаревший параметр
            /// </summary>
            public string authkey { get; set; }

            /// <summary>
            /// Входной массив для парсинга
            /// </summary>
            public List<string> texts { get; set; }

            /// <summary>
            /// Активная локаль
            /// </summary>
            public string active_language { get; set; } = "ru";
        }

        /// <summary>
        /// Типизированные результаты парсинга
        /// </summary>
        public class ParseResult
        {
            /// <summary>
            /// Ошибка в ходе парсинга
            /// </summary>
            public Alert alert { get; set; } = new Alert() { Code = "200", Level = "success" };

            /// <summary>
            /// Список типизированных назначений
            /// </summary>
            public List<Drug> drugs { get; set; } = new List<Drug>();

            /// <summary>
            /// Словарь полных названий ИД (Id -> Name)
            /// </summary>
            public Dictionary<string, string> names { get; set; } = new Dictionary<string, string>();

            /// <summary>
            /// Словарь коротких названий ИД (Id -> Name)
            /// </summary>
            public Dictionary<string, string> shortnames { get; set; } = new Dictionary<string, string>();
        }

        /// <summary>
        /// Получение листа лекарств из текста назначений
        /// </summary>
        /// <param name="request">Режим запроса</param>
        /// <param name="service">Кодировщик</param>
        /// <param name="KeyParserUni">Ключ для запроса к Parser</param>
        /// <param name="KeyConceptList">Ключ для запроса к GetConceptList</param>
        /// <param name="KeyNameList">Ключ для запроса к GetNameList</param>
        /// <returns>Типизированные лекарства</returns>
        public static ParseResult ParseDrags(ParseRequest request, Encryptor service, string KeyParserUni, string KeyConceptList, string KeyNameList)
        {
            // The result starts as a "200" success with empty collections, which is what a null
            // request or an empty text list returns.
            ParseResult returning = new ParseResult() { alert = new Alert() { Code = "200", Level = "success" } };
            if (request == null)
                return returning;

            // The caller's request object is changed: the language defaults to "ru" or is
            // lowercased, and the cache lookups below use it.
            if (string.IsNullOrEmpty(request.active_language))
                request.active_language = "ru";
            else
                request.active_language = request.active_language.ToLower();

            // Without texts there is nothing to parse, so the call returns before any service
            // request.
            if (request.texts == null || request.texts.Count < 1)
                return returning;
            try
            {
                // One timestamp serves as the schedule start for every drug and as the base for
                // all end dates computed from durations.
                DateTime dateStart = DateTime.Now;

                // One parser call covers all texts; the method number and the list of libraries to
                // match against are fixed here.
                ResponseMeaningObjects meaningObject = CoreApi.UmkbApi.Pars.MeaningObjects(new RequestMeaningObjects()
                {
                    Method = 376,
                    Key = KeyParserUni,
                    Texts = request.texts,
                    Libs = new List<ushort> { 52, 62, 68, 69, 75, 26, 56, 47, 80, 77, 911 }
                });

                // Groups duration texts to the indices in returning.drugs that use them, so each
                // distinct text is looked up only once.
                Dictionary<string, List<int>> SearchAfter = new Dictionary<string, List<int>>();
                // Every big id whose display name will be needed; it feeds the single GetName call
                // at the end.
                HashSet<uint> guids = new HashSet<uint>();

                // Result rows are read in the order of the texts: the row index also picks the
                // source text for namesearch.
                for (int counter = 0; counter < meaningObject.Result.Count; counter++)
                {
                    // An empty row adds a null placeholder, while a row with several answers adds
                    // one Drug per answer, so drugs is not one-to-one with texts and may hold
                    // nulls.
                    if (meaningObject.Result[counter] == null || meaningObject.Result[counter].Count == 0)
                    {
                        returning.drugs.Add(null);
                        continue;
                    }

                    foreach (var one in meaningObject.Result[counter]) // один ответ
                    {
                        // Each answer starts a fresh Drug with empty dosage, interval and calc
                        // lists so the pattern cases below can append to them.
                        Drug iDrug = new Drug()
                        {
                            dosage = new FDosage()
                            {
                                dosage = new List<Dosage>(),
                                value = new List<double>()
                            },
                            schedule = new Schedule()
                            {
                                dateStart = SMCommonUtils.Converter.DateTimeToInt64(dateStart),
                                interval = new List<Interval>(),
                            },
                            calc = new Calc()
                            {
                                dosage = new List<double>(),
                            }
                        };

                        // In-library id of the dose unit; it is applied to all doses only after
                        // every meaning object has been read, because the unit may come after the
                        // doses.
                        string dosageUnitCounter = null;
                        // Number of duration units, taken either from a QtyDuration object or from
                        // a number just before the duration.
                        double? duratonCicleValue = null;

                        string duration = string.Empty;
                        string freq = string.Empty;

                        // Answers without meaning objects are skipped and add no entry at all,
                        // unlike the null placeholder for an empty row.
                        if (one.Value == null || one.Value.MeaningObject == null || one.Value.MeaningObject.Count == 0)
                            continue;

                        for (int ii = 0; ii < one.Value.MeaningObject.Count; ii++)
                        {
                            MeaningObject mo = one.Value.MeaningObject[ii];
                            // Objects are handled in order; for single-valued fields a later
                            // object of the same pattern overwrites an earlier one.
                            switch (mo.Pattern)
                            {
                                case "DrugName":
                                    iDrug.id = service.EncryptBigId(mo.Id);
                                    iDrug.name = mo.Name;
                                    // type is set only for the DV and TN libraries; a name from
                                    // any other library leaves it unset.
                                    uint lib = mo.Id / (uint)Libs._Base;
                                    if (lib == (uint)Libs.DV)
                                        iDrug.type = Libs.DV.ToString();
                                    else if (lib == (uint)Libs.TN)
                                        iDrug.type = Libs.TN.ToString();
                                    iDrug.level = (uint)mo.Level;
                                    // namesearch keeps the whole original text the drug was parsed
                                    // from.
                                    iDrug.namesearch = request.texts[counter];
                                    break;
                                case "DrugForm":
                                    // Names are keyed by the encrypted id, and the first name seen
                                    // for an id is kept.
                                    iDrug.dosage.form = service.EncryptBigId(mo.Id);
                                    guids.Add(mo.Id);
                                    if (!returning.names.ContainsKey(iDrug.dosage.form))
                                    {
                                        returning.names.Add(iDrug.dosage.form, mo.Name);
                                    }
                                    break;
                                case "MethodReception":
                                    iDrug.dosage.method = service.EncryptBigId(mo.Id);
                                    guids.Add(mo.Id);
                                    if (!returning.names.ContainsKey(iDrug.dosage.method))
                                    {
                                        returning.names.Add(iDrug.dosage.method, mo.Name);
                                    }
                                    break;
                                case "Dose":
                                    // The dose is parsed with the current culture. Zero, negative
                                    // or unparsable values are dropped, and each valid dose is
                                    // added to all three lists so they stay index-aligned.
                                    if (double.TryParse(mo.Val, out double d) && d > 0)
                                    {
                                        iDrug.dosage.dosage.Add(new Dosage()
                                        {
                                            value_1 = d
                                        });

                                        iDrug.dosage.value.Add(d);
                                        iDrug.calc.dosage.Add(d);
                                    }
                                    break;
                                case "DoseUnit":
                                    // The unit is stored as its in-library id, mo.Id modulo
                                    // Libs._Base, as a plain decimal string rather than an
                                    // encrypted id, and that string is also its key in names.
                                    dosageUnitCounter = (mo.Id % (uint)Libs._Base).ToString();
                                    guids.Add(mo.Id);
                                    if (!returning.names.ContainsKey(dosageUnitCounter))
                                    {
                                        returning.names.Add(dosageUnitCounter, mo.Name);
                                    }
                                    break;

                                case "UseDose":
                                    // Only a positive parsed value sets the count; otherwise
                                    // calc.count keeps whatever it had.
                                    if (double.TryParse(mo.Val, out double ud) && ud > 0)
                                        iDrug.calc.count = ud;
                                    break;

                                case "UseDoseUnit":
                                    // Stored like the dose unit, as an in-library decimal id; it
                                    // is later converted to a primary unit.
                                    iDrug.calc.countBaseUnit = (mo.Id % (uint)Libs._Base).ToString();
                                    guids.Add(mo.Id);
                                    if (!returning.names.ContainsKey(iDrug.calc.countBaseUnit))
                                    {
                                        returning.names.Add(iDrug.calc.countBaseUnit, mo.Name);
                                    }
                                    break;
                                case "QtyDuration":
                                    // A positive value here takes precedence over the fallback
                                    // number read at DurationReception.
                                    if (double.TryParse(mo.Val, out double d_v) && d_v > 0)
                                        duratonCicleValue = d_v;
                                    break;
                                case "DurationReception":
                                    // The duration id is encrypted, and the raw text is kept for
                                    // the concept search after the loop.
                                    iDrug.duration_id = service.EncryptBigId(mo.Id);
                                    guids.Add(mo.Id);
                                    iDrug.duration = mo.Val;

                                    // With no QtyDuration yet, a directly preceding First-level
                                    // object with a positive number supplies the count; for
                                    // example Val "2" followed by Val "days" later becomes the
                                    // text "2 days".
                                    if (duratonCicleValue == null && ii > 0 && one.Value.MeaningObject[ii - 1].Level == (int)LevelDefinit.First)
                                        if (double.TryParse(one.Value.MeaningObject[ii - 1].Val, out double d_f) && d_f > 0)
                                            duratonCicleValue = d_f;
                                    break;
                                case "FrequencReception":
                                    // The decimal id is the cache key for dynamic frequencies.
                                    string freq_id = mo.Id.ToString();

                                    guids.Add(mo.Id);
                                    iDrug.freq_id = service.EncryptBigId(mo.Id);
                                    iDrug.freq = mo.Val;

                                    // A frequency with table data is a fixed schedule whose
                                    // intervals are copied directly.
                                    List<ScheduleItem> tableData = Cache.GetTableData(mo.Id.ToString());
                                    if (tableData != null) // Это простая частота
                                    {
                                        var resConvertin = Converting(tableData);
                                        if (resConvertin != null) iDrug.schedule.interval.AddRange(resConvertin);
                                    }
                                    else if (Cache.ContainsXFreq(freq_id, request.active_language)) // Это динамическая частота
                                    {
                                        // That number must come from the object just before this
                                        // one, at First level and positive; otherwise the
                                        // frequency keeps its raw id and text with no intervals.
                                        if (ii > 0 && one.Value.MeaningObject[ii - 1].Level == (int)LevelDefinit.First)
                                            if (double.TryParse(one.Value.MeaningObject[ii - 1].Val, out double f) && f > 0) // Все валидные данные найдены
                                            {
                                                // Resolves the dynamic frequency and the number to a
                                                // concrete cached frequency item, whose key replaces
                                                // the frequency id.
                                                var freqItem = Cache.GetTableXFreqCheckPrimitive(freq_id, f,
                                                                                             service,
                                                                                             request.active_language);
                                                if (freqItem != null)
                                                {
                                                    iDrug.freq_id = service.EncryptBigId(freqItem.Value.Key);
                                                    // The resolved key is added to guids only when it
                                                    // parses as a uint, so only numeric keys have their
                                                    // names loaded later.
                                                    if (uint.TryParse(freqItem.Value.Key, out uint d_key)) guids.Add(d_key);
                                                    string FrValue = Cache.GetCacheNameBigId(freqItem.Value.Key, request.active_language);
                                                    if (!string.IsNullOrEmpty(FrValue))
                                                    {
                                                        iDrug.freq = FrValue;
                                                    }
                                                    var resConvertin = Converting(freqItem.Value.Value);
                                                    if (resConvertin != null) iDrug.schedule.interval.AddRange(resConvertin);
                                                }
                                                // The "{x}" placeholder is filled even when no
                                                // concrete item was found; for example f = 3 turns
                                                // "{x} times a day" into "3 times a day".
                                                iDrug.freq = iDrug.freq.Replace("{x}", f.ToString());
                                            }
                                    }
                                    break;
                                case "StateOrganism":
                                    // Body-state and intake-time notes share specials, joined with
                                    // new lines in the order they appear.
                                    if (string.IsNullOrEmpty(iDrug.specials))
                                        iDrug.specials = mo.Name;
                                    else
                                        iDrug.specials += Environment.NewLine + mo.Name;
                                    break;
                                case "TimeReception":
                                    if (string.IsNullOrEmpty(iDrug.specials))
                                        iDrug.specials = mo.Name;
                                    else
                                        iDrug.specials += Environment.NewLine + mo.Name;
                                    break;
                                default: break;
                            }
                        }
                        // With a dose unit, every parsed dose receives its unit id, and the calc
                        // values are then moved to a base unit if the converter knows it.
                        if (!string.IsNullOrEmpty(dosageUnitCounter))
                        {
                            foreach (Dosage one_d in iDrug.dosage.dosage)
                            {
                                one_d.id_1 = dosageUnitCounter;
                            }

                            if (iDrug.calc.dosage != null && iDrug.calc.dosage.Count > 0)
                            {
                                // Factor applied to each dose before conversion; it stays 1 except
                                // for unit "99".
                                int conversion = 1;
                                // Unit "99" is converted through unit "248" after multiplying by
                                // 10, so a dose of 5 enters ToPrimary as 50.
                                if (dosageUnitCounter == "99") // IE 
                                {
                                    iDrug.calc.dosageUnit = "248";
                                    // Unit ids become big ids by adding Libs.BaseLib so their
                                    // names can be loaded with the others.
                                    guids.Add(248 + (uint)Libs.BaseLib);
                                    conversion = 10;
                                }
                                else
                                {
                                    iDrug.calc.dosageUnit = dosageUnitCounter;
                                }

                                var old = new List<double>();
                                var dosageBaseUnit = string.Empty;

                                // All doses must convert. The first failure clears dosageBaseUnit
                                // and stops the loop, and every value converted so far is
                                // discarded.
                                foreach (var one_d in iDrug.calc.dosage)
                                {
                                    var res = UtilsCalc.Convert.ToPrimary(one_d * conversion, iDrug.calc.dosageUnit);
                                    if (res == null || !res.value.HasValue)
                                    {
                                        dosageBaseUnit = null;
                                        break;
                                    }
                                    else
                                    {
                                        old.Add(res.value.Value);
                                        // The base unit comes from the last converted dose; all
                                        // doses share one unit, so they should agree.
                                        dosageBaseUnit = res.id;
                                    }
                                }

                                if (string.IsNullOrEmpty(dosageBaseUnit))
                                {
                                    // Unknown to the converter: the calc values keep their raw
                                    // numbers (not multiplied by 10 for "99") and the parsed unit
                                    // becomes the base unit.
                                    iDrug.calc.dosageBaseUnit = dosageUnitCounter; // Нет в конвертере, т.е примитив
                                }
                                else
                                {
                                    // Known to the converter: the converted values replace the raw
                                    // ones, and the base unit id is queued for name loading.
                                    iDrug.calc.dosage = old;                    // Есть в конвертере, значит перевели в базовую
                                    iDrug.calc.dosageBaseUnit = dosageBaseUnit;
                                    if (ulong.TryParse(dosageBaseUnit, out ulong db)) guids.Add((uint)db + (uint)Libs.BaseLib);
                                }
                            }
                        }

                        // When no count unit was parsed but a base dose unit exists, the count
                        // defaults to 1 and a count unit is picked from the dose unit.
                        if (string.IsNullOrEmpty(iDrug.calc.countBaseUnit) && !string.IsNullOrEmpty(iDrug.calc.dosageBaseUnit))
                        {
                            if (!iDrug.calc.count.HasValue)
                                iDrug.calc.count = 1;

                            // Unit "99" and base units "250" and "112" give count unit "168", base
                            // unit "42" gives "342", and any other base unit leaves the count unit
                            // empty.
                            if (dosageUnitCounter == "99")
                            {
                                iDrug.calc.countBaseUnit = "168"; // IE = Keem_Dozы
                                guids.Add((uint)Libs.Keem_Dozы + (uint)Libs.BaseLib);
                            }
                            else
                            {
                                switch (iDrug.calc.dosageBaseUnit)
                                {
                                    case "42": // Keem_MlingramsKG
                                        iDrug.calc.countBaseUnit = "342"; // Keem_HGKG
                                        guids.Add((uint)Libs.Keem_HGKG + (uint)Libs.BaseLib);
                                        break;
                                    case "250": // Keem_IE
                                        iDrug.calc.countBaseUnit = "168"; // Keem_Dozы
                                        guids.Add((uint)Libs.Keem_Dozы + (uint)Libs.BaseLib);
                                        break;
                                    case "112":// Keem_Mlg_
                                        iDrug.calc.countBaseUnit = "168"; // Keem_Dozы
                                        guids.Add((uint)Libs.Keem_Dozы + (uint)Libs.BaseLib);
                                        break;
                                }
                            }
                        }
                        // The count is moved to its primary unit. countUnit keeps the unit it was
                        // stated in and countBaseUnit becomes the primary one; when conversion
                        // fails, both stay unchanged.
                        if (iDrug.calc.count.HasValue && !string.IsNullOrEmpty(iDrug.calc.countBaseUnit))
                        {
                            var res = UtilsCalc.Convert.ToPrimary((double)iDrug.calc.count, iDrug.calc.countBaseUnit);
                            if (res != null && res.value.HasValue)
                            {
                                iDrug.calc.count = res.value;
                                iDrug.calc.countUnit = iDrug.calc.countBaseUnit;
                                iDrug.calc.countBaseUnit = res.id;
                                if (ulong.TryParse(res.id, out ulong db)) guids.Add((uint)db + (uint)Libs.BaseLib);
                            }
                        }
                        // Duration text is prefixed with its count, for example 2 and "days" give
                        // "2 days"; the drug is then queued under that exact text.
                        if (!string.IsNullOrEmpty(iDrug.duration))
                        {
                            if (duratonCicleValue.HasValue)
                            {
                                iDrug.duration = $"{duratonCicleValue} {iDrug.duration}";
                            }
                            if (SearchAfter.ContainsKey(iDrug.duration))
                            {
                                // returning.drugs.Count before the Add below is exactly this
                                // drug's future index.
                                SearchAfter[iDrug.duration].Add(returning.drugs.Count);
                            }
                            else
                            {
                                SearchAfter.Add(iDrug.duration, new List<int>() { returning.drugs.Count });
                            }
                        }

                        // The drug is added even when no DrugName object was found, so id and name
                        // may be empty.
                        returning.drugs.Add(iDrug);
                    }
                }

                // One concept search resolves all distinct duration texts at once.
                if (SearchAfter.Count > 0)
                {
                    ResponseSearchConceptList resConcepts = CoreApi.UmkbApi.Anj.SearchConceptList(new RequestSearchConceptList()
                    {
                        Libs = new HashSet<ushort>() { (ushort)Libs.NLAppointmentProc },
                        Linguistics = (byte)LinguisticType.Default,
                        Key = KeyConceptList,
                        Texts = SearchAfter.Keys.ToList(),
                        Greedy = (byte)LinguisticsGreedy.Max,
                        Chain = (byte)Inclusion.None,
                        Deep = (byte)InclusionsLevels.Deepest
                    });

                    // A non-"200" alert ends the parse at once: the drugs built so far are
                    // returned, but durations are not resolved and no names are loaded.
                    if (resConcepts.Alert != null && resConcepts.Alert.Code != "200")
                    {
                        returning.alert = new Alert()
                        {
                            Code = resConcepts.Alert.Code.ToString(),
                            Level = resConcepts.Alert.Level,
                            Message = "UMKB.GetConcept: " + resConcepts.Alert.Message,
                            Title = resConcepts.Alert.Title
                        };

                        return returning;
                    }

                    // Result rows are matched to duration texts by position, through ElementAt on
                    // the same unchanged dictionary whose keys were sent, so row order must follow
                    // the request order.
                    for (int counter = 0; counter < resConcepts.Result.Count; counter++)
                    {
                        if (resConcepts.Result[counter] == null || resConcepts.Result[counter].Count == 0)
                            continue;

                        // Only the first concept of each row is used; its big id is rebuilt from
                        // Lib and Id.
                        uint guid = resConcepts.Result[counter][0].Lib * (uint)Libs._Base + resConcepts.Result[counter][0].Id;
                        guids.Add(guid);
                        foreach (var i in SearchAfter.ElementAt(counter).Value)
                        {
                            // Every drug sharing this duration text gets the concept's name and
                            // encrypted id, overwriting the parsed text.
                            returning.drugs[i].duration = resConcepts.Result[counter][0].Name;
                            returning.drugs[i].duration_id = service.EncryptBigId(guid);
                            List<ScheduleItem> _durationValue = Cache.GetTableData(guid.ToString());
                            if (_durationValue != null && _durationValue.Count > 0)
                            {
                                // The end date is set only when the table has a value and its unit
                                // parses as int; GetDateEnd also returns null for units it does
                                // not handle.
                                if (int.TryParse(_durationValue[0].unit_1, out int durationUnit))
                                {
                                    DateTime? dateFinish = GetDateEnd(dateStart, Convert.ToInt32(_durationValue[0].value_1), durationUnit);
                                    if (dateFinish != null)
                                        returning.drugs[i].schedule.dateFinish = SMCommonUtils.Converter.DateTimeToInt64(dateFinish.Value);
                                }
                            }
                        }
                    }
                }

                if (guids.Count > 0)
                {
                    // The id list is fixed once, so response position i refers back to
                    // namesForLoad[i].
                    List<uint> namesForLoad = guids.ToList();
                    ResponseGetName resNames = CoreApi.UmkbApi.Umkb.GetName(new RequestKeyLibIds()
                    {
                        BigIds = namesForLoad,
                        IsForcedDefaultLocale = true,
                        Locale = request.active_language,
                        ResponseTypeID = UMKBCoreAPI.Models.Enums.ResponseTypeID.ShortName,
                        Key = KeyNameList
                    });
                    if (resNames != null)
                    {
                        // A non-"200" alert is recorded but does not end the call; the drugs and
                        // the names gathered so far are still returned.
                        if (resNames.Alert != null && resNames.Alert.Code != "200")
                        {
                            returning.alert = new Alert()
                            {
                                Code = resNames.Alert.Code,
                                Level = resNames.Alert.Level,
                                Message = "UMKB.GetNameList: " + resNames.Alert.Message
                            };
                        }
                        else
                        {
                            if (resNames.NamesShort != null)
                            {
                                for (int i = 0; i < resNames.NamesShort.Count; i++)
                                {
                                    // NamesShort and Names are read at the same index as the
                                    // requested id, which relies on the response keeping request
                                    // order.
                                    uint guid = namesForLoad[i];
                                    uint pref = guid / (uint)Libs._Base;
                                    string id;
                                    // Ids of this library are keyed by their in-library decimal
                                    // id, matching how unit ids were keyed above; all other ids
                                    // are keyed by their encrypted form.
                                    if (pref == (uint)Libs.Keem_Dim)
                                    {
                                        id = (guid % (uint)Libs._Base).ToString();
                                    }
                                    else
                                    {
                                        id = service.EncryptBigId(guid);
                                    }
                                    if (!string.IsNullOrEmpty(resNames.NamesShort[i]))
                                    {
                                        // Existing entries win, so names taken from the parser
                                        // output are not replaced by the loaded ones.
                                        if (!returning.shortnames.ContainsKey(id))
                                        {
                                            returning.shortnames.Add(id, resNames.NamesShort[i]);
                                        }
                                    }
                                    if (!string.IsNullOrEmpty(resNames.Names[i]))
                                    {
                                        if (!returning.names.ContainsKey(id))
                                        {
                                            returning.names.Add(id, resNames.Names[i]);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from a null parser result, becomes a "500" alert
                // while keeping the drugs and names collected before it.
                returning.alert = new Alert()
                {
                    Code = "500",
                    Level = "error",
                    Message = "ParseDrags: " + ex.Message
                };
            }
            return returning;
        }
        #endregion

        #region FillDrugNames
        /// <summary>
        /// Сбор идентификаторов лекарств, длительностей и частот
        /// </summary>
        /// <param name="Drugs">Список лекарств</param>
        /// <param name="locale">Локаль</param>
        /// <returns>Исходный список лекарств</returns>
        public static List<Drug> FillDrugNames(List<Drug> Drugs, string locale)
        {
            Dictionary<string, string> names = new Dictionary<string, string>();

            // Null Drugs or a null element throws. Each non-empty id, duration_id and freq_id is
            // entered once as a key with a null value, so ids repeated across drugs collapse into
            // one key.
            foreach (var drug in Drugs)
            {
                if (!string.IsNullOrEmpty(drug.id))
                    DictAdd(names, drug.id);

                if (!string.IsNullOrEmpty(drug.duration_id))
                    DictAdd(names, drug.duration_id);

                if (!string.IsNullOrEmpty(drug.freq_id))
                    DictAdd(names, drug.freq_id);
            }

            return Drugs;
        }

        /// <summary>
        /// Вспомогательная функция для FillDrugNames, выполняет проверку наличия ключа и его добавление без значения
        /// </summary>
        /// <param name="dic">словарь для заполнения</param>
        /// <param name="key">ключ для проверки</param>
        /// <returns>Тот же словарь</returns>
        public static Dictionary<string, string> DictAdd(Dictionary<string, string> dic, string key)
        {
            // An existing key is left untouched; a null key makes the dictionary throw.
            if (dic.ContainsKey(key))
                return dic;
            else
                dic.Add(key, null);

            return dic;
        }

        /// <summary>
        /// Вспомогательная функция для FillDrugNames, выполняет проверку наличия ключа и его добавление c значением
        /// </summary>
        /// <param name="dic">словарь для заполнения</param>
        /// <param name="key">ключ для проверки</param>
        /// <param name="value">значение для заполнения</param>
        /// <returns>Тот же словарь</returns>
        public static Dictionary<string, string> DictAdd(Dictionary<string, string> dic, string key, string value)
        {
            // Inserts or overwrites, so the last value given for a key wins; the same instance is
            // returned for chaining.
            if (dic.ContainsKey(key))
            {
                dic[key] = value;
                return dic;
            }
            else
                dic.Add(key, value);

            return dic;
        }
        #endregion

        #region getDurationDatesResult
        /// <summary>
        /// Рассчет даты окончания назаначения
        /// </summary>
        /// <param name="DateStart">Начало назначения</param>
        /// <param name="Duration">Длительность</param>
        /// <returns>Дата окончания</returns>
        public static DateTime? GetDateEnd(DateTime DateStart, TableValueItem Duration)
        {
            // Missing duration data gives null instead of an end date.
            if (Duration == null || !Duration.unit.HasValue || !Duration.value.HasValue)
                return null;

            DateTime result;
            switch (Duration.unit.Value)
            {
                case 345: // месяца
                    // The start is cut to midnight and the end is the last millisecond of the
                    // final day; for a start on the 31st, AddMonths(1) into a 30-day month lands
                    // on the 30th, and the result is that day at 23:59:59.999.
                    result = new DateTime(DateStart.Year, DateStart.Month, DateStart.Day, 0, 0, 0, 0);
                    result = result.AddMonths(Convert.ToInt32(Duration.value));
                    result = result.AddDays(1);
                    return result.AddMilliseconds(-1);
                case 77: // дни
                    // The start day counts as day one of the next n, so a start at 14:30 with 3
                    // days ends at 23:59:59.999 on the third day after the start day.
                    result = new DateTime(DateStart.Year, DateStart.Month, DateStart.Day, 0, 0, 0, 0);
                    result = result.AddDays(Convert.ToInt32(Duration.value) + 1);
                    return result.AddMilliseconds(-1);
                case 78: // года
                    // Years work like months; a start on 29 February with a non-leap target year
                    // is moved to the 28th by AddYears.
                    result = new DateTime(DateStart.Year, DateStart.Month, DateStart.Day, 0, 0, 0, 0);
                    result = result.AddYears(Convert.ToInt32(Duration.value));
                    result = result.AddDays(1);
                    return result.AddMilliseconds(-1);
            }

            // Any other unit code gives null.
            return null;
        }

        /// <summary>
        /// Рассчет даты окончания назаначения
        /// </summary>
        /// <param name="DateStart">Начало назначения</param>
        /// <param name="value">Значение</param>
        /// <param name="DurationUnit">Еденица измерения</param>
        /// <returns>Дата окончания</returns>
        public static DateTime? GetDateEnd(DateTime DateStart, int value, int DurationUnit)
        {
            // Same rules as the overload above, but with the count and unit already split into
            // ints; ParseDrags uses this one.
            DateTime result;
            switch (DurationUnit)
            {
                case 345: // месяца
                    result = new DateTime(DateStart.Year, DateStart.Month, DateStart.Day, 0, 0, 0, 0);
                    result = result.AddMonths(value);
                    result = result.AddDays(1);
                    return result.AddMilliseconds(-1);
                case 77: // дни
                    result = new DateTime(DateStart.Year, DateStart.Month, DateStart.Day, 0, 0, 0, 0);
                    // A value of 0 ends at the last millisecond of the start day itself.
                    result = result.AddDays(value + 1);
                    return result.AddMilliseconds(-1);
                case 78: // года
                    result = new DateTime(DateStart.Year, DateStart.Month, DateStart.Day, 0, 0, 0, 0);
                    result = result.AddYears(value);
                    result = result.AddDays(1);
                    return result.AddMilliseconds(-1);
            }

            // Unknown unit codes give null, which callers take as no end date.
            return null;
        }
        #endregion

        #region PatientNZFormalization
        /// <summary>
        /// Результат формализации нозологии
        /// </summary>
        public class PatientRespoinse
        {
            /// <summary>
            /// Ошибка в ходе выполнения
            /// </summary>
            public Alert alert { get; set; }

            /// <summary>
            /// Пациент
            /// </summary>
            public Patient patient { get; set; }

            /// <summary>
            /// Неопознанное
            /// </summary>
            public List<Concept> undefined { get; set; }
        }

        /// <summary>
        /// Результат формализации нозологии
        /// </summary>
        /// <param name="patient">Пациент</param>
        /// <param name="Service">Конвертер</param>
        /// <param name="Locale">Активная локаль</param>
        /// <param name="KeyConceptList">Ключ для запроса к APIUmkb.GetConceptList</param>
        /// <returns>Ошибка в ходе выполнения</returns>
        public static PatientRespoinse PatientNZFormalization(Patient patient, Encryptor Service, string Locale, string KeyConceptList)
        {
            // The patient object is changed in place and also returned inside the response.
            PatientRespoinse returning = new PatientRespoinse() { patient = patient };
            try
            {
                // Diseases are formalized against a fixed pair of libraries with big-id output; a
                // non-null alert from the formalizer ends the call early.
                var res = ConceptsFormalization.Formalization(returning.patient.disease, new List<ushort>() { 25, 61 }, "Disease", TypeId.BigId, Service, Locale, KeyConceptList);
                if (res.alert != null)
                {
                    returning.alert = res.alert;
                    return returning;
                }
                var undefinedItems = new List<Concept>();
                // Shared by both passes, so an unrecognized name is reported once even if it
                // appears under both disease and co-disease.
                var namesNoAdd = new HashSet<string>();
               
                // The list is emptied and refilled with recognized concepts only, so it is
                // replaced only after formalization succeeded.
                returning.patient.disease.Clear();
                foreach (var item in res.concepts)
                {
                    if (string.IsNullOrEmpty(item.id))
                    {
                        if (string.IsNullOrEmpty(item.name))
                            continue;

                        // Duplicates are detected case-insensitively through ToUpper, and the
                        // first spelling seen is the one reported.
                        var uni = item.name.ToUpper();
                        if (!namesNoAdd.Contains(uni))
                        {
                            namesNoAdd.Add(uni);
                            undefinedItems.Add(new Concept() { name = item.name, type = "Nozology" });
                        }
                        continue;
                    }

                    returning.patient.disease.Add(item);
                }

                // If this second pass reports an alert, disease has already been replaced but
                // undefined stays null.
                res = ConceptsFormalization.Formalization(returning.patient.co_disease, new List<ushort>() { 25, 61 }, "СoDisease", TypeId.BigId, Service, Locale, KeyConceptList);
                if (res.alert != null)
                {
                    returning.alert = res.alert;
                    return returning;
                }
                // Same refill as for disease: recognized concepts stay and unrecognized names go
                // to the shared undefined list.
                returning.patient.co_disease.Clear();
                foreach (var item in res.concepts)
                {
                    if (string.IsNullOrEmpty(item.id))
                    {
                        if (string.IsNullOrEmpty(item.name))
                            continue;

                        var uni = item.name.ToUpper();
                        if (!namesNoAdd.Contains(uni))
                        {
                            namesNoAdd.Add(uni);
                            undefinedItems.Add(new Concept() { name = item.name, type = "Nozology" });
                        }
                        continue;
                    }

                    returning.patient.co_disease.Add(item);
                }

                // Set only when both passes succeed.
                returning.undefined = undefinedItems;

            }
            catch (Exception ex)
            {
                // Any exception, including a null patient or a null disease list, becomes a "500"
                // alert; the patient may already be partly rewritten.
                returning.alert = new Alert()
                {
                    Code = "500",
                    Level = "error",
                    Message = "UMKB.NozologyFormalization: " + ex.Message
                };
            }

            return returning;
        }
        #endregion

        /// <summary>
        /// Перевод параметра пола на английский
        /// </summary>
        /// <param name="sex">Оригинальный пол</param>
        /// <returns>Результат при перекодировании</returns>
        public static string PatientSex(string sex)
        {
            // Null or empty input gives null.
            if (string.IsNullOrEmpty(sex))
                return null;

            // Matching is case-insensitive: input is lowercased, known aliases map to "male" or
            // "female", and anything else gives null.
            sex = sex.ToLower();
            switch (sex)
            {
                case "man": sex = "male"; break;
                case "male": sex = "male"; break;
                case "he": sex = "male"; break;
                case "buck": sex = "male"; break;
                case "bull": sex = "male"; break;
                case "cock": sex = "male"; break;
                case "mate": sex = "male"; break;
                case "m": sex = "male"; break;
                case "brother": sex = "male"; break;
                case "bro": sex = "male"; break;
                case "swain": sex = "male"; break;
                case "uncle": sex = "male"; break;
                case "papa": sex = "male"; break;
                case "sir": sex = "male"; break;
                case "nephew": sex = "male"; break;
                case "gentleman": sex = "male"; break;
                case "boyfriend": sex = "male"; break;
                case "fellow": sex = "male"; break;
                case "guy": sex = "male"; break;
                case "dick": sex = "male"; break;
                case "chicо": sex = "male"; break;
                case "woman": sex = "female"; break;
                case "w": sex = "female"; break;
                case "female": sex = "female"; break;
                case "f": sex = "female"; break;
                case "fem": sex = "female"; break;
                case "feminine": sex = "female"; break;
                case "she": sex = "female"; break;
                case "wife": sex = "female"; break;
                case "dame": sex = "female"; break;
                case "skirt": sex = "female"; break;
                case "eve": sex = "female"; break;
                case "hen": sex = "female"; break;
                case "petticoat": sex = "female"; break;
                case "squaw": sex = "female"; break;
                case "cunt": sex = "female"; break;
                case "chica": sex = "female"; break;
                default: sex = null; break;
            }

            return sex;
        }
    }
}
