using System.Collections.Generic;
using System.Linq;
using static ValteVik.EMC.ECP.CoreApi;
using UMKBCoreAPI.Models.Api.Requests.Anj;
using UMKBCoreAPI.Models.Api.Responses.Shared;
using UMKBRequests;

namespace ValteVik.EMC.ClassLib.CachMethods
{
    /// <summary>
    ///     Объединенный кеш для имен, свойств, etc
    /// </summary>
    public static class LazyDictionary
    {
        /// <summary>
        ///     Прогрев кеша по имени. Из исходных code пачки (Список либо имен)
        /// </summary>
        /// <param name="Val">список имен</param>
        /// <param name="Key">код пачки</param>
        /// <returns>Статус выполнения</returns>
        public static Alert UpdateDictionary(List<string> Val, string Key, string Locale)
        {
            var alert = new Alert();
            //разница между исходным кешем и входящим списком
            var diff = new List<string>();
            //заполнение DIFF
            foreach (var item in Val)
                if (!SingleCach.TryGetValue(item, out var _))
                    diff.Add(item);
            // выполнение запроса в Umkb если больше 0
            if (diff.Count > 0)
            {
                // One batched search covers every uncached name. Key and Locale are passed through
                // as given, and Libs limits the search to libraries 81 and 34.
                var ConceptM = UmkbApi.Anj.SearchConceptList(new RequestSearchConceptList
                {
                    // инфо что запрос поиска синонима
                    Greedy = 0,
                    // код пачки
                    Key = Key,
                    // локаль
                    Locale = Locale,
                    // список имен
                    Texts = diff,
                    // количество попыток поиска свойства
                    Deep = 3,
                    Libs = new HashSet<ushort> {81, 34}
                });
                // Any other code leaves the cache unchanged.
                if (ConceptM.Alert.Code == "200")
                {
                    alert.Ok();
                    // проработка каждого элемента в выдаче сервера
                    foreach (var item in ConceptM.Result)
                        if (item.Count > 1)
                        {
                            // The sort is ascending, so the candidate with the lowest Chance is
                            // the one cached.
                            var sorted = item.OrderBy(i => i.Chance).ToList();
                            // The value packs Id and Lib as Id * 10000 + Lib, so Id 123 with Lib
                            // 81 gives 1230081. A Lib below 10000 keeps both parts separable.
                            // Dictionary.Add throws on an existing key, hence the ContainsKey
                            // guard.
                            if (!SingleCach.ContainsKey(sorted[0].NameSearch))
                                SingleCach.Add(sorted[0].NameSearch, (ulong)(sorted[0].Id * 10000u + sorted[0].Lib));
                        } else if (item.Count == 1)
                        {
                            if (!SingleCach.ContainsKey(item[0].NameSearch))
                                SingleCach.Add(item[0].NameSearch, (ulong)(item[0].Id * 10000u + item[0].Lib));
                        }

                    // Компановка ответа
                    for (var i = 0; i < ConceptM.Result.Count; i++)
                        if (ConceptM.Result[i].Count > 1)
                        {
                            var sorted = ConceptM.Result[i].OrderBy(j => j.Chance).ToList();
                            if (!SingleCach.ContainsKey(sorted[0].NameSearch))
                                SingleCach.Add(sorted[0].NameSearch, (ulong)(sorted[0].Id * 10000u + sorted[0].Lib));
                            // This assumes Result[i] answers diff[i], so the requested name itself
                            // also maps to the same sorted pick. An empty result list leaves that
                            // name uncached, and the next call requests it again.
                            if (!SingleCach.ContainsKey(diff[i]))
                                SingleCach.Add(diff[i], (ulong)(sorted[0].Id * 10000u + sorted[0].Lib));
                        } else if (ConceptM.Result[i].Count == 1)
                        {
                            if (!SingleCach.ContainsKey(ConceptM.Result[i][0].NameSearch))
                                SingleCach.Add(ConceptM.Result[i][0].NameSearch,
                                    (ulong)(ConceptM.Result[i][0].Id * 10000u + ConceptM.Result[i][0].Lib));
                            if (!SingleCach.ContainsKey(diff[i]))
                                SingleCach.Add(diff[i], (ulong)(ConceptM.Result[i][0].Id * 10000u + ConceptM.Result[i][0].Lib));
                        }
                }
            } else //нечего прогревать
            {
                alert.Ok();
            }

            return alert;
        }

        /// <summary>
        /// A process-wide cache from name to packed Id/Lib. UpdateDictionary only adds to it and
        /// removes nothing.
        /// </summary>
        public static Dictionary<string, ulong> SingleCach = new Dictionary<string, ulong>();

        /// <summary>
        /// Tuple form of TryGetId: a miss yields (false, 0).
        /// </summary>
        public static (bool, ulong) TryGetIdM(string SearchStr)
        {
            if (SingleCach.TryGetValue(SearchStr, out var res))
                return (true, res);
            return (false, 0);
        }

        public static bool TryGetId(string SearchStr, out ulong res)
        {
            return SingleCach.TryGetValue(SearchStr, out res);
        }
    }
}
