/*
 * Holds a process-wide, per-locale cache of reference data loaded from the UMKB core API: dosage
 * forms, drug administration methods, measurement units with their short names, message texts, a
 * BigId-to-name map and stored schedule tables keyed by string id. LocaleInit must run for a
 * locale before lookups for it can succeed, and the name and id lookups fall back to the "ru"
 * entry and report misses through Alert objects with code 404 or 500 instead of throwing. The
 * schedule-table methods always work on the "ru" entry. The XDuration and XFreq conversion maps
 * are loaded lazily, forced by the static constructor, and turn an id plus a multiplier into an
 * encrypted ScheduleItem, optionally swapped for a cached table with the same content. Every
 * access to the per-locale dictionaries goes through the shared ReaderWriterLockSlim, with the
 * read lock for lookups and the write lock for loads and stores.
 */
using ValteVik.EMC.ECP.Models.MIS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UMKBCoreAPI.Models.Api.Responses;
using UMKBCryptography;
using ValteVik.EMC.ECP.ECPConstants.Enums;

/// <summary>
/// Кеширование журнала доз медикаментов
/// </summary>
namespace ValteVik.EMC.ECP.Methods
{
    /// <summary>
    /// Кеширование журнала доз медикаментов
    /// </summary>
    public static class Cache
    {
        /// <summary>
        /// Объект синхронизации
        /// </summary>
        public static ReaderWriterLockSlim locker = new ReaderWriterLockSlim();

        // Компоненты кеширования
        private const string LFormId = "690000947";
        /// <summary>
        /// Together with LFormId, these ids form the LibId list sent in LocaleInit's graph request;
        /// they are passed to the API unchanged.
        /// </summary>
        private const string DrugMethodsId = "260000079";
        private const string FreqPeriodsId = "260000208";
        private const string UnitsId = "560000387";
        private const string UnitsNId = "560000132";
        private const string MessageError = "710000397";
        private const string Message = "710000907";

        /// <summary>
        /// Per-locale entries keyed by the lower-cased locale that LocaleInit adds; the shown code
        /// only adds entries and never removes or replaces one. Every read or write of this
        /// dictionary and of the LocaleItems inside it happens while holding locker.
        /// </summary>
        private static Dictionary<string, LocaleItems> _locales = new Dictionary<string, LocaleItems>();

        /// <summary>
        /// Лист с объектов языка с кэшем
        /// </summary>
        public class LocaleItems
        {
            /// <summary>
            /// Лекарственные формы
            /// </summary>
            public Dictionary<string, uint> DosageFormsId { get; set; } = new Dictionary<string, uint>();

            /// <summary>
            /// Способы введения
            /// </summary>
            public Dictionary<string, uint> DrugMethodsId { get; set; } = new Dictionary<string, uint>();

            /// <summary>
            /// Единицы измерения
            /// </summary>
            public Dictionary<string, uint> UnitsId { get; set; } = new Dictionary<string, uint>();

            /// <summary>
            /// Единицы измерения - сокращения
            /// </summary>
            public Dictionary<string, uint> UnitsShortId { get; set; } = new Dictionary<string, uint>();

            /// <summary>
            /// Лекарственные формы
            /// </summary>
            public Dictionary<uint, string> IdDosageForms { get; set; } = new Dictionary<uint, string>();

            /// <summary>
            /// Способы введения
            /// </summary>
            public Dictionary<uint, string> IdDrugMethods { get; set; } = new Dictionary<uint, string>();

            /// <summary>
            /// Единицы измерения
            /// </summary>
            public Dictionary<uint, string> IdUnits { get; set; } = new Dictionary<uint, string>();

            /// <summary>
            /// Единицы измерения - сокращения
            /// </summary>
            public Dictionary<uint, string> IdUnitsShort { get; set; } = new Dictionary<uint, string>();

            /// <summary>
            /// Все сообщения
            /// </summary>
            public Dictionary<uint, string> IdMessage { get; set; } = new Dictionary<uint, string>();

            /// <summary>
            /// Кэш по BigId
            /// </summary>
            public Dictionary<string, string> Names { get; set; } = new Dictionary<string, string>();

            /// <summary>
            /// Содержимое соответствующих ячеек BigId для группы, содержащей таблицу
            /// </summary>
            public Dictionary<string, List<ScheduleItem>> CacheTableData = new Dictionary<string, List<ScheduleItem>>();
        }

        #region Инициализация кэша для основных узлов языка
        /// <summary>
        /// Forces the three lazy loaders to run once when the class is first used, discarding their
        /// results. Each makes remote UMKB requests and may throw, and an exception escaping a
        /// static constructor is rethrown by the runtime as TypeInitializationException on this and
        /// every later use of Cache. At this point _locales is still empty, so names the loaders
        /// pass to SetCacheNames for "ru" are not stored.
        /// </summary>
        static Cache()
        {
            // Список исключений для таблицы длительностей с primitive
            _ = DurationExcept;

            // Список преобразований для таблицы длительностей с x[primitive]
            _ = XDuration;

            // Список преобразований для таблицы кратности с x[primitive]
            _ = XFreq("ru");

            // Инициализация ЕИ
            _ = UtilsCalc.Cache.Derivative;
        }

        /// <summary>
        /// Инициализация соответствующего диапазона локализации
        /// </summary>
        /// <param name="locale">узел языка</param>
        /// <param name="KeyGraph">ключ доступа к графу при необходимости</param>
        /// <param name="KeyNameList">ключ доступа к графу имен при необходимости</param>
        /// <returns>exception</returns>
        public static Exception LocaleInit(string locale, string KeyGraph, string KeyNameList)
        {
            // A null or empty locale selects "ru", the same default the lookup methods fall back
            // to.
            if (string.IsNullOrEmpty(locale))
            {
                locale = "ru";
            }
            // Инициализация кэша
            locker.EnterWriteLock();
            // Holds the outcome: null on success or when the locale is already cached, otherwise
            // the caught exception or an exception built from the API alert; it is returned to the
            // caller and never thrown.
            Exception err = null;
            try
            {
                // Lower-casing makes "RU" and "ru" share one entry; the lookup methods do not
                // lower-case, so a mixed-case locale passed to them misses its entry.
                locale = locale.ToLower();
                // An already loaded locale is left untouched and the call returns null without
                // contacting the API. A new load, both remote requests included, runs under the
                // write lock, so every reader of the cache waits until it finishes.
                if (!_locales.ContainsKey(locale))
                {
                    // Инициализация коллекций для узла

                    var responseUmkb = CoreApi.UmkbApi.
                    Umkb.GetSemanticBigId(new UMKBCoreAPI.Models.Api.Requests.Umkb.RequestGetSemanticBigId()
                    {
                        Key = KeyGraph,
                        LibId = new List<string> { DrugMethodsId, FreqPeriodsId, LFormId, UnitsId, UnitsNId,
                                                   Message, MessageError },
                        Lib = new List<ushort> { 69, 26, 56, 71 },
                        Level = new List<ushort>() { 1050, 1051 },
                        Deep = 10,
                        Locale = locale,
                        IsForcedDefaultLocale = true,
                        Route = 0
                    });

                    // Graph items are sorted by library group into forward (name to id) and
                    // reverse (id to name) dictionaries; bigId holds the key chosen for the
                    // current item.
                    LocaleItems localeItems = new LocaleItems();
                    uint bigId = 0;
                    var units = new HashSet<uint>();
                    foreach (var item in responseUmkb.Graph)
                    {
                        // Items with Type 1 are skipped and add no names.
                        if (item.Type == 1) continue;
                        Dictionary<string, uint> dnId = null;
                        Dictionary<uint, string> dInId = null;
                        // The group is the integer quotient of IdB by Libs._Base and is matched
                        // against the Lib values 69, 26, 56 and 71 sent in the request; for a base
                        // B, IdB = 56*B + 12 gives group 56 and remainder 12. Items in any other
                        // group leave both dictionaries null and add nothing.
                        uint Group = item.IdB / (uint)Libs._Base;
                        switch (Group)
                        {
                            case 69:
                                dnId = localeItems.DosageFormsId;
                                dInId = localeItems.IdDosageForms;
                                // Dosage forms, like drug methods below, are keyed by the full
                                // IdB, so GetLF and GetDrugMethods expect the complete id.
                                bigId = item.IdB;
                                break;
                            case 26:
                                dnId = localeItems.DrugMethodsId;
                                dInId = localeItems.IdDrugMethods;
                                bigId = item.IdB;
                                break;
                            case 56:
                                dnId = localeItems.UnitsId;
                                dInId = localeItems.IdUnits;
                                // Units are keyed by the remainder only, 12 in the example above,
                                // while the full IdB is kept in units for the short-name request
                                // that follows.
                                bigId = item.IdB % (uint)Libs._Base;
                                units.Add(item.IdB);
                                break;
                            case 71:
                                // Messages get only an id-to-text entry keyed by the remainder,
                                // which GetMess reads; there is no name-to-id map for them.
                                dInId = localeItems.IdMessage;
                                bigId = item.IdB % (uint)Libs._Base;
                                break;
                        }
                        // Only items that have a name in the response are added, and when two
                        // items share a name the first one keeps it, because existing keys are
                        // never overwritten.
                        if ((dnId != null) && responseUmkb.Names.ContainsKey(item.IdB) &&
                            !dnId.ContainsKey(responseUmkb.Names[item.IdB]))
                        {
                            dnId.Add(responseUmkb.Names[item.IdB], bigId);
                        }
                        // The reverse map follows the same rule: a repeated key keeps the first
                        // name stored for it.
                        if ((dInId != null) && responseUmkb.Names.ContainsKey(item.IdB) &&
                            !dInId.ContainsKey(bigId))
                        {
                            dInId.Add(bigId, responseUmkb.Names[item.IdB]);
                        }
                    }
                    // A fixed list order is needed because short names come back by position:
                    // NamesShort[i] belongs to unitBigIdList[i].
                    var unitBigIdList = units.ToList();

                    // Short names are requested with KeyNameList, and only for the units found in
                    // the graph; an empty unit set still sends the request with an empty id list.
                    var nameResult = CoreApi.UmkbApi.Umkb.GetName(new UMKBCoreAPI.Models.Api.Requests.Umkb.RequestKeyLibIds()
                    {
                        IsForcedDefaultLocale = true,
                        BigIds = unitBigIdList.Select(x => x).ToList(),
                        Locale = locale,
                        Key = KeyNameList
                    });
                    // A missing alert or code "200" counts as success; any other code turns the
                    // alert message into err. In both cases the locale entry is added below, so a
                    // failed short-name load is not retried by later LocaleInit calls for this
                    // locale.
                    if (nameResult.Alert == null || nameResult.Alert.Code == "200")
                    {
                        if (nameResult != null)
                        {
                            if (nameResult.Alert != null && nameResult.Alert.Code != "200")
                            {
                                err = new Exception(nameResult.Alert.Message);
                            }
                            // Short names are stored only when their count equals the number of
                            // requested ids; a list of any other length is dropped completely,
                            // because its positions could not be matched to ids, and units then
                            // keep only their full names.
                            if ((nameResult.NamesShort != null) && (nameResult.NamesShort.Count == unitBigIdList.Count))
                            {
                                for (int i = 0; i < unitBigIdList.Count; i++)
                                {
                                    // Empty short names are skipped, so a unit can have a full
                                    // name but no short one.
                                    if (!string.IsNullOrEmpty(nameResult.NamesShort[i]))
                                    {
                                        // The key uses the same remainder as IdUnits, so
                                        // GetUnit(uint) finds the full and short name under one
                                        // id; for example, unit IdB 56*B + 12 with short name "mg"
                                        // gives UnitsShortId["mg"] = 12 and IdUnitsShort[12] =
                                        // "mg".
                                        var key = unitBigIdList[i] % (uint)Libs._Base;
                                        if (!localeItems.UnitsShortId.ContainsKey(nameResult.NamesShort[i]))
                                        {
                                            localeItems.UnitsShortId.Add(nameResult.NamesShort[i], key);
                                        }
                                        if (!localeItems.IdUnitsShort.ContainsKey(key))
                                        {
                                            localeItems.IdUnitsShort.Add(key, nameResult.NamesShort[i]);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        err = new Exception("UMKB.GetNameList: " + nameResult.Alert.Message);
                    }
                    // Reached only after both requests have returned; if either throws, control
                    // jumps to catch, nothing is added, and a later call retries the whole load.
                    _locales.Add(locale, localeItems);
                }
            }
            catch (Exception e)
            {
                // Any failure, including a null response whose members are then read, is handed
                // back to the caller instead of propagating.
                err = e;
            }
            finally
            {
                // Releasing in finally keeps the lock balanced on every path; a write lock left
                // held would block all readers of the cache permanently.
                locker.ExitWriteLock();
            }

            return err;
        }
        #endregion

        #region Таблица длительностей
        /// <summary>
        /// Получить данные по таблице длительностей/частоты
        /// </summary>
        /// <param name="uid">BigId строки таблицы длительностей/частоты</param>
        /// <returns>успешность</returns>
        public static List<ScheduleItem> GetTableData(string uid)
        {
            // The table methods always use the "ru" entry. A null or empty uid, a missing "ru"
            // entry, an unknown uid or a null stored list all return null.
            if (string.IsNullOrEmpty(uid))
            {
                return null;
            }
            List<ScheduleItem> result = null;
            locker.EnterReadLock();
            try
            {
                if (_locales.ContainsKey("ru") && _locales["ru"].CacheTableData.ContainsKey(uid))
                {
                    if ((_locales["ru"].CacheTableData.ContainsKey(uid)) && _locales["ru"].CacheTableData[uid] != null)
                    {
                        // Returns a new list with the same elements, so callers can add or remove
                        // entries without changing the cached table.
                        result = _locales["ru"].CacheTableData[uid].Select(x => x).ToList();
                    }
                }
            }
            catch
            {
            }
            finally
            {
                locker.ExitReadLock();
            }
            return result;
        }

        /// <summary>
        /// Получить словарь данных для набора таблиц длительности/частоты приема препарата
        /// </summary>
        /// <param name="uids">набор BigId для таблиц длительности</param>
        /// <returns>словарь с таблицами длительности/частоты</returns>
        public static Dictionary<string, List<ScheduleItem>> GetTableData(HashSet<string> uids)
        {
            // The result only holds ids that were found with a non-null list, and unknown ids are
            // simply absent. An empty dictionary, never null, is returned for null or empty input
            // or when "ru" is not loaded.
            Dictionary<string, List<ScheduleItem>> Tables = new Dictionary<string, List<ScheduleItem>>();
            if ((uids == null) || (uids.Count < 1))
            {
                return Tables;
            }
            locker.EnterReadLock();
            // The empty catch swallows any exception, and the caller receives the tables collected
            // up to that point.
            try
            {
                if (_locales.ContainsKey("ru"))
                {
                    foreach (var item in uids)
                    {
                        // Null or empty ids are skipped; because uids is a set, each id comes up
                        // once, so Tables.Add cannot hit a duplicate key.
                        if (string.IsNullOrEmpty(item)) continue;
                        if (_locales["ru"].CacheTableData.ContainsKey(item))
                        {
                            if (_locales["ru"].CacheTableData[item] != null)
                            {
                                Tables.Add(item, _locales["ru"].CacheTableData[item].Select(x => x).ToList());
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            finally
            {
                locker.ExitReadLock();
            }
            return Tables;
        }

        /// <summary>
        /// Лемент ответа на проверку таблицы на присутствие в кэше
        /// </summary>
        public class CheckTableDataResponse
        {
            /// <summary>
            /// Alert
            /// </summary>
            public Alert alert { get; set; }

            /// <summary>
            /// Содержит
            /// </summary>
            public HashSet<string> Contains { get; set; } = new HashSet<string>();

            /// <summary>
            /// Не содержит
            /// </summary>
            public HashSet<string> Except { get; set; } = new HashSet<string>();
        }

        /// <summary>
        /// Проверяет наличие Таблиц в кэше
        /// </summary>
        /// <param name="uids">набор BigId для таблиц длительности</param>
        /// <returns>классифицированный хеш</returns>
        public static CheckTableDataResponse CheckTableData(IEnumerable<string> uids)
        {
            // Count() may enumerate a lazy sequence here and the loop enumerates it again. Null or
            // empty input gives both sets empty and no alert, the same result as when "ru" is not
            // loaded.
            if ((uids == null) || (uids.Count() < 1))
            {
                return new CheckTableDataResponse();
            }
            CheckTableDataResponse result = new CheckTableDataResponse();
            locker.EnterReadLock();
            try
            {
                if (_locales.ContainsKey("ru"))
                {
                    foreach (var item in uids)
                    {
                        // Each non-empty id lands in exactly one of Contains or Except, empty ids
                        // in neither, and repeated ids collapse because both are sets.
                        if (string.IsNullOrEmpty(item)) continue;
                        if (_locales["ru"].CacheTableData.ContainsKey(item))
                        {
                            result.Contains.Add(item);
                        }
                        else
                        {
                            result.Except.Add(item);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A failure adds a 500 alert but keeps the ids classified before it.
                result.alert = new Alert()
                {
                    Code = "500",
                    Level = "error",
                    Message = "Cache.CheckTableData: " + e.Message
                };
            }
            finally
            {
                locker.ExitReadLock();
            }
            return result;
        }

        /// <summary>
        /// Проверяет наличие Таблиц в кэше (Только присутствующих)
        /// </summary>
        /// <param name="uids">набор BigId для таблиц длительности</param>
        /// <returns>классифицированный хеш</returns>
        public static CheckTableDataResponse CheckContainsTableData(List<string> uids)
        {
            // Same scan as CheckTableData, except that only Contains is filled and Except always
            // stays empty.
            CheckTableDataResponse result = new CheckTableDataResponse();
            if ((uids == null) || (uids.Count < 1))
            {
                return result;
            }
            locker.EnterReadLock();
            try
            {
                if (_locales.ContainsKey("ru"))
                {
                    foreach (var item in uids)
                    {
                        if (string.IsNullOrEmpty(item)) continue;
                        if (_locales["ru"].CacheTableData.ContainsKey(item))
                        {
                            result.Contains.Add(item);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                result.alert = new Alert()
                {
                    Code = "500",
                    Level = "error",
                    Message = "Cache.CheckContainsTableData: " + e.Message
                };
            }
            finally
            {
                locker.ExitReadLock();
            }
            return result;
        }

        /// <summary>
        /// Проверяет наличие Таблиц в кэше (Только отсутствующих)
        /// </summary>
        /// <param name="uids">набор BigId для таблиц длительности</param>
        /// <returns>классифицированный хеш</returns>
        public static CheckTableDataResponse CheckExceptTableData(List<string> uids)
        {
            // Mirror of CheckContainsTableData: only Except is filled, with the non-empty ids that
            // have no cached table. When "ru" is not loaded nothing is reported as missing, so an
            // empty Except does not prove the ids are cached.
            CheckTableDataResponse result = new CheckTableDataResponse();
            if ((uids == null) || (uids.Count < 1))
            {
                return result;
            }
            locker.EnterReadLock();
            try
            {
                if (_locales.ContainsKey("ru"))
                {
                    foreach (var item in uids)
                    {
                        if (string.IsNullOrEmpty(item)) continue;
                        if (!_locales["ru"].CacheTableData.ContainsKey(item))
                        {
                            result.Except.Add(item);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                result.alert = new Alert()
                {
                    Code = "500",
                    Level = "error",
                    Message = "Cache.CheckExceptTableData: " + e.Message
                };
            }
            finally
            {
                locker.ExitReadLock();
            }
            return result;
        }

        /// <summary>
        /// Установить данные по таблице длительностей/частоты в кэш
        /// </summary>
        /// <param name="TableData">
        /// BigId строки таблицы длительностей/частоты
        /// ScheduleItem2.uid - известен предварительно, по результатам выполнения GetTableUidByTableData
        /// </param>
        public static Alert SetTableData(Dictionary<string, List<ScheduleItem>> TableData)
        {
            // Null or empty input returns null, the same value as success; a non-null Alert is
            // returned only when an exception occurs.
            if (TableData == null || TableData.Count < 1)
            {
                return null;
            }
            Alert result = null;
            locker.EnterWriteLock();
            try
            {
                // Without a loaded "ru" entry nothing is stored and null is still returned, so
                // LocaleInit for "ru" must run before tables can be cached.
                if (_locales.ContainsKey("ru"))
                {
                    foreach (var item in TableData)
                    {
                        // Entries with an empty key or a null or empty list are skipped, so this
                        // method never stores an empty table.
                        if (string.IsNullOrEmpty(item.Key) || item.Value == null || item.Value.Count < 1) continue;
                        if (_locales["ru"].CacheTableData.ContainsKey(item.Key))
                        {
                            // An existing key is overwritten, so the last write wins. The caller's
                            // list object itself is stored, so later changes the caller makes to
                            // that list also show up in the cache.
                            _locales["ru"].CacheTableData[item.Key] = item.Value;
                        }
                        else
                        {
                            _locales["ru"].CacheTableData.Add(item.Key, item.Value);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                result = new Alert()
                {
                    Code = "500",
                    Level = "error",
                    Message = "Cache.SetTableData: " + e.Message
                };
            }
            finally
            {
                locker.ExitWriteLock();
            }
            return result;
        }

        /// <summary>
        /// Возвращает первую найденную соответствующую таблицу данных
        /// </summary>
        /// <param name="TableData">таблица для поиска mg</param>
        /// <returns>таблица или пустой Content=0 при не нахождении</returns>
        public static KeyValuePair<string, List<ScheduleItem>>? GetByTableData(ScheduleItem TableData)
        {
            // Matches one primitive against cached tables that hold exactly one item. Only type,
            // unit_1 and value_1 are compared, never id, and value_1 must be exactly equal.
            if (TableData == null) return null;
            KeyValuePair<string, List<ScheduleItem>>? pair = null;
            locker.EnterReadLock();
            try
            {
                if (_locales.ContainsKey("ru"))
                {
                    // Returns the first match in the dictionary's enumeration order, paired with a
                    // copy of its list. It returns null when nothing matches, when "ru" is not
                    // loaded, or when the empty catch swallows an exception.
                    foreach (var kvp in _locales["ru"].CacheTableData)
                    {
                        if (string.IsNullOrEmpty(kvp.Key)
                            || kvp.Value == null
                            || kvp.Value.Count != 1) continue;
                        if (kvp.Value[0].type == TableData.type && kvp.Value[0].unit_1 == TableData.unit_1 &&
                            kvp.Value[0].value_1 == TableData.value_1)
                        {
                            pair = new KeyValuePair<string, List<ScheduleItem>>(kvp.Key,
                                                                            kvp.Value.Select(x => x).ToList());
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
            finally
            {
                locker.ExitReadLock();
            }
            return pair;
        }

        /// <summary>
        /// Возвращает первую найденную соответствующую таблицу данных для набора примитивов
        /// </summary>
        /// <param name="TableData">таблица для поиска mg</param>
        /// <returns>таблица или пустой Content=0 при не нахождении</returns>
        public static KeyValuePair<string, List<ScheduleItem>>? GetByTableData(List<ScheduleItem> TableData)
        {
            // Positional comparison: a cached table matches only if it has the same number of
            // items and item i agrees with TableData[i] on type, unit_1 and value_1, so the same
            // items in another order do not match.
            KeyValuePair<string, List<ScheduleItem>>? pair = null;
            if (TableData == null || TableData.Count == 0) return pair;
            locker.EnterReadLock();
            try
            {
                if (_locales.ContainsKey("ru"))
                {
                    // With two items to find, for example, a cached list of length 3 is skipped
                    // before any field is compared.
                    int count = TableData.Count;
                    foreach (var kvp in _locales["ru"].CacheTableData)
                    {
                        if (string.IsNullOrEmpty(kvp.Key)
                            || kvp.Value == null
                            || kvp.Value.Count != count) continue;
                        bool correct = true;
                        for (int i = 0; i < count; i++)
                        {
                            // A null cached item counts as a mismatch. A null element in TableData
                            // throws here once a non-null cached item is compared with it, and the
                            // empty catch then returns null.
                            if ((kvp.Value[i] != null) && (kvp.Value[i].type == TableData[i].type) &&
                                (kvp.Value[i].unit_1 == TableData[i].unit_1) &&
                                (kvp.Value[i].value_1 == TableData[i].value_1))
                            {
                                continue;
                            }
                            correct = false;
                            break;
                        }
                        if (correct)
                        {
                            pair = new KeyValuePair<string, List<ScheduleItem>>(kvp.Key,
                                                                                kvp.Value.Select(x => x).ToList());
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
            finally
            {
                locker.ExitReadLock();
            }
            return pair;
        }
        #endregion

        #region Список примитивов исключений для таблицы длительностей с primitive
        /// <summary>
        /// Lazily filled set of graph ids, null until DurationExcept is first read; its loading
        /// does not take locker.
        /// </summary>
        private static HashSet<uint> durationExcept = null;
        /// <summary>
        /// Список исключений для таблицы длительностей с primitive
        /// </summary>
        public static HashSet<uint> DurationExcept
        {
            get
            {
                // The field is set to an empty set before the remote call, so if the request or
                // the alert check throws, later reads find it non-null and return an empty set
                // without retrying.
                if (durationExcept == null)
                {
                    // Начальная инициализация
                    durationExcept = new HashSet<uint>();

                    var responseUMKB = CoreApi.UmkbApi.
                    Umkb.GetSemanticBigId(new UMKBCoreAPI.Models.Api.Requests.Umkb.RequestGetSemanticBigId()
                    {
                        Deep = 10,
                        Key = ECP.ECPConstants.Keys.Graph,
                        Lib = new List<ushort> { 26 },
                        Level = new List<ushort>() { 1050, 1051 },
                        LibId = new List<string> { "260001918" }
                    });
                    // Only a non-null alert whose code is not "200" counts as failure, and it is
                    // raised as an exception from the getter.
                    if (responseUMKB.Alert != null && responseUMKB.Alert.Code != "200")
                    {
                        throw new Exception("UMKB GetGraph: " + responseUMKB.Alert.Message);
                    }

                    // Перемещение имен в кэш
                    SetCacheNames(responseUMKB.Names, "ru");

                    // Удаление головного элемента - класса
                    responseUMKB.Graph.RemoveAt(0);

                    // The first graph element is removed above before collecting, and an empty
                    // graph would make that RemoveAt throw; every remaining IdB is added, with
                    // repeats collapsing in the set.
                    foreach (var item in responseUMKB.Graph)
                    {
                        durationExcept.Add(item.IdB);
                    }
                }
                // Each read returns a new copy, so callers can change the returned set without
                // touching the cached one, at the cost of one allocation per read.
                return new HashSet<uint>(durationExcept);
            }
        }
        #endregion

        #region Список преобразований для таблицы длительностей с x[primitive]
        /// <summary>
        /// Conversion map from an id string to a template ScheduleItem, filled once by the
        /// XDuration getter and afterwards only read.
        /// </summary>
        private static Dictionary<string, ScheduleItem> xduration = null;
        private static Dictionary<string, ScheduleItem> XDuration
        {
            get
            {
                // As with DurationExcept, the empty dictionary is assigned before the remote
                // calls, so a failed load leaves it empty for the rest of the process.
                if (xduration == null)
                {
                    // Начальная инициализация
                    xduration = new Dictionary<string, ScheduleItem>();

                    var responseUMKB = CoreApi.UmkbApi.
                    Umkb.GetSemanticBigId(new UMKBCoreAPI.Models.Api.Requests.Umkb.RequestGetSemanticBigId()
                    {
                        Deep = 10,
                        Key = ECP.ECPConstants.Keys.Graph,
                        Lib = new List<ushort> { 26 },
                        Level = new List<ushort>() { 1050, 1051 },
                        LibId = new List<string> { "260002107" }
                    });
                    if (responseUMKB.Alert != null && responseUMKB.Alert.Code != "200")
                    {
                        throw new Exception("UMKB GetGraph: " + responseUMKB.Alert.Message);
                    }

                    // Удаление головного элемента - класса
                    responseUMKB.Graph.RemoveAt(0);

                    // Сбор данных по графу
                    HashSet<uint> bigIds = new HashSet<uint>();
                    // Only the graph ids left after the head element is removed are sent to
                    // GetValue, with repeats removed by the set.
                    foreach (var item in responseUMKB.Graph)
                    {
                        bigIds.Add(item.IdB);
                    }

                    // Добавление в кэш соответствующих таблиц с данными
                    var resTable = CoreApi.UmkbApi.
                    Umkb.GetValue(new UMKBCoreAPI.Models.Api.Requests.Umkb.RequestKeyLibIds()
                    {
                        BigIds = bigIds.ToList(),
                        Key = ECP.ECPConstants.Keys.TableData,
                        ResponseTypeID = UMKBCoreAPI.Models.Enums.ResponseTypeID.LightDataItemValuesList
                    });
                    if (resTable.Result != null)
                    {
                        // Each result row is a list, and only its first element is used; null or
                        // empty rows are skipped.
                        foreach (var item in resTable.Result)
                        {
                            if (item == null || item.Count < 1) continue;
                            // The key and the stored id are the first element's Id as a decimal
                            // string, unit_1 is Id1 as a string, type comes from Field and value_1
                            // from Value1; a repeated Id replaces the earlier row.
                            string id = item[0].Id.ToString();
                            ScheduleItem scheduleItem = new ScheduleItem()
                            {
                                unit_1 = item[0].Id1.ToString(),
                                type = item[0].Field,
                                value_1 = item[0].Value1,
                                id = id
                            };
                            if (xduration.ContainsKey(id))
                            {
                                xduration[id] = scheduleItem;
                            }
                            else
                            {
                                xduration.Add(id, scheduleItem);
                            }
                        }
                    }
                }
                return xduration;
            }
        }

        /// <summary>
        /// Наличие в кэше преобразований в таблицу длительности
        /// </summary>
        /// <param name="id">длительность</param>
        /// <returns>успешность</returns>
        public static bool ContainsXDuration(uint id)
        {
            // The numeric id is turned into its decimal text, so 42 becomes "42", because the map
            // is keyed by Id.ToString(); reading XDuration may trigger the first load.
            var durations = XDuration;
            if (durations == null) return false;
            return durations.ContainsKey(id.ToString());
        }

        /// <summary>
        /// Наличие в кэше преобразований в таблицу длительности
        /// </summary>
        /// <param name="id">длительность в строке</param>
        /// <returns>успешность</returns>
        public static bool ContainsXDuration(string id)
        {
            // The string must be the exact decimal text of the key, so "042" does not match "42".
            var durations = XDuration;
            if (durations == null) return false;
            return durations.ContainsKey(id);
        }

        /// <summary>
        /// Вычисляет ScheduleItem для введенных по парам значений XDuration и неограниченной по времени
        /// </summary>
        /// <param name="id">имя длительности</param>
        /// <param name="value">параметр длительности</param>
        /// <param name="service">шифратор</param>
        /// <returns>данные</returns>
        public static ScheduleItem GetTableXDuration(string id, double value, Encryptor service)
        {
            // The stored item is a template: the result copies its type and unit, multiplies
            // value_1 by value and encrypts the id with service. For example, a template value_1
            // of 2 with value 3 gives value_1 6, and the template itself is not changed. Unknown
            // ids return null.
            var durations = XDuration;
            if (durations == null) return null;
            if (durations.ContainsKey(id) && durations[id] != null)
            {
                return new ScheduleItem()
                {
                    id = service.EncryptString(durations[id].id),
                    type = durations[id].type,
                    value_1 = durations[id].value_1 * value,
                    unit_1 = durations[id].unit_1
                };
            }
            return null;
        }

        /// <summary>
        /// Вычисляет ScheduleItem для введенных по парам значений XDuration и неограниченной по времени
        /// </summary>
        /// <param name="id">имя длительности</param>
        /// <param name="value">параметр длительности</param>
        /// <param name="service">шифратор</param>
        /// <returns>данные</returns>
        public static KeyValuePair<string, List<ScheduleItem>>?
        GetTableXDurationCheckPrimitive(string id, double value, Encryptor service)
        {
            // Builds the same scaled item as GetTableXDuration, then searches the "ru" table cache
            // for a single-item table with equal type, unit_1 and value_1.
            var durations = XDuration;
            if (durations == null) return null;
            if (durations.ContainsKey(id) && durations[id] != null)
            {
                ScheduleItem item = new ScheduleItem()
                {
                    id = service.EncryptString(durations[id].id),
                    type = durations[id].type,
                    value_1 = durations[id].value_1 * value,
                    unit_1 = durations[id].unit_1
                };

                var cached = GetByTableData(item);
                // With no cached match, the pair is keyed by the plain id passed in, while the
                // item inside carries the encrypted id. With a match, the cached key and a copy of
                // its list are returned instead.
                if (cached == null)
                {
                    return new KeyValuePair<string, List<ScheduleItem>>(id, new List<ScheduleItem>() { item });
                }
                else
                {
                    return cached;
                }
            }
            return null;
        }
        #endregion

        #region Список преобразований для таблицы кратности с x[primitive]
        /// <summary>
        /// Frequency conversion map, built like xduration and shared by all locales.
        /// </summary>
        private static Dictionary<string, ScheduleItem> xfreq = null;
        private static Dictionary<string, ScheduleItem> XFreq(string locale)
        {
            if (string.IsNullOrEmpty(locale))
            {
                locale = "ru";
            }
            // The locale matters only on the first load, which the static constructor makes with
            // "ru" and where names are passed to SetCacheNames for it; later calls with any locale
            // return the same dictionary. The empty dictionary is assigned before the remote
            // calls, so a failed load stays empty.
            if (xfreq == null)
            {
                // Начальная инициализация
                xfreq = new Dictionary<string, ScheduleItem>();

                var responseUMKB = CoreApi.UmkbApi.
                Umkb.GetSemanticBigId(new UMKBCoreAPI.Models.Api.Requests.Umkb.RequestGetSemanticBigId()
                {
                    Deep = 10,
                    Key = ECP.ECPConstants.Keys.Graph,
                    Lib = new List<ushort> { 26 },
                    Level = new List<ushort>() { 1050, 1051 },
                    LibId = new List<string> { "260002117" }
                });
                if (responseUMKB.Alert != null && responseUMKB.Alert.Code != "200")
                {
                    throw new Exception("UMKB GetGraph: " + responseUMKB.Alert.Message);
                }

                // Удаление головного элемента - класса
                responseUMKB.Graph.RemoveAt(0);

                // Перемещение имен в кэш
                SetCacheNames(responseUMKB.Names, locale);

                // Сбор данных по графу
                HashSet<uint> bigIds = new HashSet<uint>();
                foreach (var item in responseUMKB.Graph)
                {
                    bigIds.Add(item.IdB);
                }

                // Добавление в кэш соответствующих таблиц с данными
                var resTable = CoreApi.UmkbApi.
                Umkb.GetValue(new UMKBCoreAPI.Models.Api.Requests.Umkb.RequestKeyLibIds()
                {
                    BigIds = bigIds.ToList(),
                    Key = ECP.ECPConstants.Keys.TableData,
                    ResponseTypeID = UMKBCoreAPI.Models.Enums.ResponseTypeID.LightDataItemValuesList
                });
                if (resTable.Result != null)
                {
                    foreach (var item in resTable.Result)
                    {
                        if (item == null || item.Count < 1) continue;
                        // Rows are handled as in XDuration: first element only, the Id string as
                        // key, and later duplicates replacing earlier ones.
                        string id = item[0].Id.ToString();
                        ScheduleItem scheduleItem = new ScheduleItem()
                        {
                            unit_1 = item[0].Id1.ToString(),
                            type = item[0].Field,
                            value_1 = item[0].Value1,
                            id = id
                        };
                        if (xfreq.ContainsKey(id))
                        {
                            xfreq[id] = scheduleItem;
                        }
                        else
                        {
                            xfreq.Add(id, scheduleItem);
                        }
                    }
                }
            }
            return xfreq;
        }

        /// <summary>
        /// Наличие в кэше преобразований в таблицу кратности
        /// </summary>
        /// <param name="id">длительность</param>
        /// <param name="locale">Локаль</param>
        /// <returns>успешность</returns>
        public static bool ContainsXFreq(uint id, string locale)
        {
            // XFreq always returns a dictionary or throws, so an unknown id simply gives false;
            // the numeric id is looked up as its decimal text.
            var frequencies = XFreq(locale);
            return frequencies.ContainsKey(id.ToString());
        }

        /// <summary>
        /// Наличие в кэше преобразований в таблицу кратности
        /// </summary>
        /// <param name="id">длительность в строке</param>
        /// <param name="locale">Локаль</param>
        /// <returns>успешность</returns>
        public static bool ContainsXFreq(string id, string locale)
        {
            // The string must be the exact decimal text of the key; the first load, if it has not
            // happened yet, runs here.
            var frequencies = XFreq(locale);
            return frequencies.ContainsKey(id);
        }

        /// <summary>
        /// Вычисляет ScheduleItem для введенных кратностей по парам значений XFreq
        /// </summary>
        /// <param name="id">имя кратности</param>
        /// <param name="value">параметр кратности</param>
        /// <param name="service">шифратор</param>
        /// <param name="locale">Локаль</param>
        /// <returns>данные</returns>
        public static ScheduleItem GetTableXFreq(string id, double value, Encryptor service, string locale)
        {
            // Same scaling as GetTableXDuration but from the frequency map: value_1 times value,
            // encrypted id, copied type and unit, and null for an unknown id.
            var frequencies = XFreq(locale);
            if (frequencies.ContainsKey(id) && frequencies[id] != null)
            {
                return new ScheduleItem()
                {
                    id = service.EncryptString(frequencies[id].id),
                    type = frequencies[id].type,
                    value_1 = frequencies[id].value_1 * value,
                    unit_1 = frequencies[id].unit_1
                };
            }
            return null;

        }

        /// <summary>
        /// Вычисляет ScheduleItem для введенных кратностей по парам значений XFreq
        /// </summary>
        /// <param name="id">имя кратности</param>
        /// <param name="value">параметр кратности</param>
        /// <param name="service">шифратор</param>
        /// <param name="locale">Локаль</param>
        /// <returns>данные</returns>
        public static KeyValuePair<string, List<ScheduleItem>>?
        GetTableXFreqCheckPrimitive(string id, double value, Encryptor service, string locale)
        {
            // Frequency counterpart of GetTableXDurationCheckPrimitive: a cached single-item table
            // with the same type, unit_1 and value_1 is returned in place of the new item;
            // otherwise the pair is keyed by the plain id.
            var frequencies = Cache.XFreq(locale);
            if (frequencies.ContainsKey(id) && frequencies[id] != null)
            {
                ScheduleItem item = new ScheduleItem()
                {
                    id = service.EncryptString(frequencies[id].id),
                    type = frequencies[id].type,
                    value_1 = frequencies[id].value_1 * value,
                    unit_1 = frequencies[id].unit_1
                };

                var cached = GetByTableData(item);
                if (cached == null)
                {
                    return new KeyValuePair<string, List<ScheduleItem>>(id, new List<ScheduleItem>() { item });
                }
                else
                {
                    return cached;
                }
            }
            return null;

        }

        #endregion

        #region Список методов для вызова с кэшем имен
        /// <summary>
        /// Ответ на запрос имени
        /// </summary>
        public class ResponseName
        {
            /// <summary>
            /// значение
            /// </summary>
            public string value { get; set; } = null;

            /// <summary>
            /// уменьшенное значение при наличии
            /// </summary>
            public string valueshort { get; set; } = null;

            /// <summary>
            /// Алерт
            /// </summary>
            public Alert alert { get; set; } = null;
        }

        /// <summary>
        /// Ответ на запрос идентификатора
        /// </summary>
        public class ResponseId
        {
            /// <summary>
            /// значение
            /// </summary>
            public uint value { get; set; }

            /// <summary>
            /// Алерт
            /// </summary>
            public Alert alert { get; set; } = null;
        }

        /// <summary>
        /// Получить имя лекарственной формы
        /// </summary>
        /// <param name="BigId">BigId</param>
        /// <param name="locale">Локализация</param>
        /// <returns>имя, alertcode</returns>
        public static ResponseName GetLF(uint BigId, string locale)
        {
            // Looks up a dosage form name by its full IdB, as stored by LocaleInit.
            ResponseName alertObj = new ResponseName();
            locker.EnterReadLock();
            try
            {
                // A non-empty locale that is not loaded returns at once with both value and alert
                // null, so callers must check value as well as alert; only a null or empty locale
                // reaches the "ru" fallback on the next step.
                if (!string.IsNullOrEmpty(locale) && !_locales.ContainsKey(locale))
                {
                    return alertObj;
                }
                if (string.IsNullOrEmpty(locale) || !_locales.ContainsKey(locale))
                {
                    locale = "ru";
                }
                // When the form is found, value is set and alert stays null; when it is missing,
                // or "ru" itself is not loaded, a 404 alert is set and value stays null.
                if (_locales.ContainsKey(locale) && _locales[locale].IdDosageForms.ContainsKey(BigId))
                {
                    alertObj.value = _locales[locale].IdDosageForms[BigId];
                }
                else
                {
                    alertObj.alert = new Alert()
                    {
                        Code = "404",
                        Level = "Not Found"
                    };
                }
            }
            catch (Exception e)
            {
                // An exception becomes a 500 alert carrying its message; the finally block still
                // releases the read lock, the early return above included.
                alertObj.alert = new Alert()
                {
                    Code = "500",
                    Message = e.Message,
                    Level = "error"
                };
            }
            finally
            {
                locker.ExitReadLock();
            }
            return alertObj;
        }

        /// <summary>
        /// Получить BigId лекарственной формы
        /// </summary>
        /// <param name="Name">Имя</param>
        /// <param name="locale">Локализация</param>
        /// <returns>BigId, alertcode</returns>
        public static ResponseId GetLF(string Name, string locale)
        {
            // Reverse lookup by exact, case-sensitive name, since the dictionary uses the default
            // string comparer; an empty name gives a 404 before the lock is taken.
            ResponseId alertObj = new ResponseId();
            if (string.IsNullOrEmpty(Name))
            {
                alertObj.alert = new Alert()
                {
                    Code = "404",
                    Level = "Not Found"
                };
                return alertObj;
            }
            locker.EnterReadLock();
            try
            {
                // Here an unloaded locale falls back to "ru" instead of returning early. On a miss
                // value stays 0, so the alert, not the value, signals failure.
                if (string.IsNullOrEmpty(locale) || !_locales.ContainsKey(locale))
                {
                    locale = "ru";
                }
                if (_locales.ContainsKey(locale) && _locales[locale].DosageFormsId.ContainsKey(Name))
                {
                    alertObj.value = _locales[locale].DosageFormsId[Name];
                }
                else
                {
                    alertObj.alert = new Alert()
                    {
                        Code = "404",
                        Level = "Not Found"
                    };
                }
            }
            catch (Exception e)
            {
                alertObj.alert = new Alert()
                {
                    Code = "500",
                    Message = e.Message,
                    Level = "error"
                };
            }
            finally
            {
                locker.ExitReadLock();
            }
            return alertObj;
        }

        /// <summary>
        /// Получить имя метода доставки
        /// </summary>
        /// <param name="BigId">BigId</param>
        /// <param name="locale">Локализация</param>
        /// <returns>имя, alertcode</returns>
        public static ResponseName GetDrugMethods(uint BigId, string locale)
        {
            // Drug method names are keyed by full IdB, and an empty stored name counts as missing
            // and yields a 404.
            ResponseName alertObj = new ResponseName();

            locker.EnterReadLock();
            try
            {
                if (string.IsNullOrEmpty(locale) || !_locales.ContainsKey(locale))
                {
                    locale = "ru";
                }
                if (_locales.ContainsKey(locale) && _locales[locale].IdDrugMethods.ContainsKey(BigId) &&
                    !string.IsNullOrEmpty(_locales[locale].IdDrugMethods[BigId]))
                {
                    alertObj.value = _locales[locale].IdDrugMethods[BigId];
                }
                else
                {
                    alertObj.alert = new Alert()
                    {
                        Code = "404",
                        Level = "Not Found"
                    };
                }
            }
            catch (Exception e)
            {
                alertObj.alert = new Alert()
                {
                    Code = "500",
                    Message = e.Message,
                    Level = "error"
                };
            }
            finally
            {
                locker.ExitReadLock();
            }
            return alertObj;
        }

        /// <summary>
        /// Получить BigId метода доставки
        /// </summary>
        /// <param name="Name">Имя</param>
        /// <param name="locale">Локализация</param>
        /// <returns>BigId, alertcode</returns>
        public static ResponseId GetDrugMethods(string Name, string locale)
        {
            ResponseId alertObj = new ResponseId();
            if (string.IsNullOrEmpty(Name))
            {
                alertObj.alert = new Alert()
                {
                    Code = "404",
                    Level = "Not Found"
                };
                return alertObj;
            }
            // This overload only defaults a null or empty locale to "ru"; a non-empty locale that
            // is not loaded is kept and gives a 404.
            if (string.IsNullOrEmpty(locale))
            {
                locale = "ru";
            }
            locker.EnterReadLock();
            try
            {
                if (_locales.ContainsKey(locale) && _locales[locale].DrugMethodsId.ContainsKey(Name))
                {
                    alertObj.value = _locales[locale].DrugMethodsId[Name];
                }
                else
                {
                    alertObj.alert = new Alert()
                    {
                        Code = "404",
                        Level = "Not Found"
                    };
                }
            }
            catch (Exception e)
            {
                alertObj.alert = new Alert()
                {
                    Code = "500",
                    Message = e.Message,
                    Level = "error"
                };
            }
            finally
            {
                locker.ExitReadLock();
            }
            return alertObj;
        }

        /// <summary>
        /// Получить имя единицы измерения
        /// </summary>
        /// <param name="Id">Id</param>
        /// <param name="locale">Локализация</param>
        /// <returns>имя, alertcode</returns>
        public static ResponseName GetUnit(uint Id, string locale)
        {
            // The full and short names are looked up separately under the same remainder id. If
            // only the short name exists, the result holds valueshort together with a 404 alert;
            // if only the full name exists, value is set and there is no alert.
            ResponseName alertObj = new ResponseName();
            locker.EnterReadLock();
            try
            {
                if (string.IsNullOrEmpty(locale) || !_locales.ContainsKey(locale))
                {
                    locale = "ru";
                }
                if (_locales.ContainsKey(locale))
                {
                    if (_locales[locale].IdUnits != null && _locales[locale].IdUnits.ContainsKey(Id))
                    {
                        alertObj.value = _locales[locale].IdUnits[Id];
                    }
                    else
                    {
                        alertObj.alert = new Alert()
                        {
                            Code = "404",
                            Level = "Not Found"
                        };
                    }
                    // Short names are present only when LocaleInit's second request returned a
                    // list of matching length.
                    if (_locales[locale].IdUnitsShort != null && _locales[locale].IdUnitsShort.ContainsKey(Id))
                    {
                        alertObj.valueshort = _locales[locale].IdUnitsShort[Id];
                    }
                }
                else
                {
                    alertObj.alert = new Alert()
                    {
                        Code = "404",
                        Level = "Not Found"
                    };
                }
            }
            catch (Exception e)
            {
                alertObj.alert = new Alert()
                {
                    Code = "500",
                    Message = e.Message,
                    Level = "error"
                };
            }
            finally
            {
                locker.ExitReadLock();
            }
            return alertObj;
        }

        /// <summary>
        /// Получить BigId единицы измерения
        /// </summary>
        /// <param name="Name">Имя</param>
        /// <param name="locale">Локализация</param>
        /// <returns>BigId, alertcode</returns>
        public static ResponseId GetUnit(string Name, string locale)
        {
            // unitId is read under the lock and copied into the response after the lock is
            // released. Full names are tried before short names, so a string present in both maps
            // resolves through the full-name entry.
            uint? unitId = null;
            ResponseId alertObj = new ResponseId();
            if (string.IsNullOrEmpty(Name))
            {
                alertObj.alert = new Alert()
                {
                    Code = "404",
                    Level = "Not Found"
                };
                return alertObj;
            }
            locker.EnterReadLock();
            try
            {
                if (string.IsNullOrEmpty(locale) || !_locales.ContainsKey(locale))
                {
                    locale = "ru";
                }
                if (_locales.ContainsKey(locale))
                {
                    if (_locales[locale].UnitsId != null && _locales[locale].UnitsId.ContainsKey(Name))
                    {
                        unitId = _locales[locale].UnitsId[Name];
                    }
                    else if (_locales[locale].UnitsShortId != null && _locales[locale].UnitsShortId.ContainsKey(Name))
                    {
                        unitId = _locales[locale].UnitsShortId[Name];
                    }
                    else
                    {
                        alertObj.alert = new Alert()
                        {
                            Code = "404",
                            Level = "Not Found"
                        };
                    }
                }
                else
                {
                    alertObj.alert = new Alert()
                    {
                        Code = "404",
                        Level = "Not Found"
                    };
                }
            }
            catch (Exception e)
            {
                alertObj.alert = new Alert()
                {
                    Code = "500",
                    Message = e.Message,
                    Level = "error"
                };
            }
            finally
            {
                locker.ExitReadLock();
            }
            // On a miss or an exception unitId stays null and value keeps its default of 0.
            if (unitId.HasValue)
            {
                alertObj.value = unitId.Value;
            }
            return alertObj;
        }

        /// <summary>
        /// Получить имя сообщения
        /// </summary>
        /// <param name="Id">Id</param>
        /// <param name="locale">Локализация</param>
        /// <returns>имя, alertcode</returns>
        public static ResponseName GetMess(uint Id, string locale)
        {
            // Message texts are keyed by the remainder id, and valueshort simply repeats value.
            ResponseName alertObj = new ResponseName();
            locker.EnterReadLock();
            try
            {
                if (string.IsNullOrEmpty(locale) || !_locales.ContainsKey(locale))
                {
                    locale = "ru";
                }
                if (_locales.ContainsKey(locale) && _locales[locale].IdMessage.ContainsKey(Id))
                {
                    alertObj.value = _locales[locale].IdMessage[Id];
                    alertObj.valueshort = alertObj.value;
                }
            }
            catch (Exception e)
            {
                alertObj.alert = new Alert()
                {
                    Code = "500",
                    Message = e.Message,
                    Level = "error"
                };
            }
            finally
            {
                locker.ExitReadLock();
            }
            // Checked after the lock is released: a missing or empty text, including after an
            // exception, replaces any alert with a 404 whose Level carries the id; Id 7, for
            // example, gives "message text 7 not found".
            if (string.IsNullOrEmpty(alertObj.value))
            {
                alertObj.alert = new Alert()
                {
                    Code = "404",
                    Level = "message text " + Id.ToString() + " not found"
                };
            }
            return alertObj;
        }

        /// <summary>
        /// Установить кэш имен
        /// </summary>
        /// <param name="names">имена для установки</param>
        /// <param name="locale">Локализация</param>
        /// <returns>успешность</returns>
        public static Alert SetCacheNames(Dictionary<uint, string> names, string locale)
        {
            // Names are copied only into an already loaded locale. An unknown locale stores
            // nothing and still returns null, as does null or empty input.
            if (string.IsNullOrEmpty(locale))
            {
                locale = "ru";
            }
            if (names == null || names.Count < 1)
            {
                return null;
            }
            Alert alertObj = null;
            locker.EnterWriteLock();
            try
            {
                if (_locales.ContainsKey(locale))
                {
                    foreach (var item in names)
                    {
                        // Empty names are skipped, and keys become decimal strings, so 123 is
                        // stored as "123". An existing key keeps its first name, so later calls
                        // cannot change a stored name.
                        if (string.IsNullOrEmpty(item.Value)) continue;
                        var key = item.Key.ToString();
                        if (!_locales[locale].Names.ContainsKey(key))
                        {
                            _locales[locale].Names.Add(key, item.Value);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                alertObj = new Alert()
                {
                    Code = "500",
                    Level = "error",
                    Message = "Cache.SetNames: " + e.Message
                };
            }
            finally
            {
                locker.ExitWriteLock();
            }
            return alertObj;
        }

        /// <summary>
        /// Получить имя из кэша с именами
        /// Если имя не будет найдено - null
        /// </summary>
        /// <param name="BigId">Индекс объекта имени</param>
        /// <param name="locale">Локализация</param>
        /// <returns>имя или null</returns>
        public static string GetCacheNameBigId(string BigId, string locale)
        {
            // Reads a name stored by SetCacheNames, so BigId must be the decimal text of the uint
            // key. An unknown locale falls back to "ru", and a missing name, a missing "ru" entry
            // or a swallowed exception all return null.
            if (string.IsNullOrEmpty(BigId))
            {
                return null;
            }
            string result = null;
            locker.EnterReadLock();
            try
            {
                if (string.IsNullOrEmpty(locale) || !_locales.ContainsKey(locale))
                {
                    locale = "ru";
                }
                if (_locales.ContainsKey(locale) && _locales[locale].Names.ContainsKey(BigId))
                {
                    result = _locales[locale].Names[BigId];
                }
            }
            catch
            {
            }
            finally
            {
                locker.ExitReadLock();
            }
            return result;
        }
        #endregion
    }
}
