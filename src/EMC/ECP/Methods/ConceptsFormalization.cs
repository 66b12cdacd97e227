/*
 * Resolves lists of drugs or generic concepts to plain identifiers, working on the passed objects
 * in place. Each item first gets a key that is unique within the call. An item whose id decrypts
 * under the chosen TypeId keeps that decrypted id, and the other items are grouped by name. All
 * distinct names go out in one SearchConceptList request, and the chosen match for each name gives
 * every item under it a new id, name, level and possibly a type. FormalizationDrug returns only
 * items that end up with an id, while Formalization returns every item; both return an alert
 * instead when the search reports an error.
 */
using System;
using System.Linq;
using ECPLib.Common.Drugs.Models;
using ECPLib.Common.General.Models;
using ValteVik.EMC.ECP.ECPConstants.Enums;
using UMKBCoreAPI.Models.Api.Requests.Anj;
using UMKBCoreAPI.Models.Api.Responses;
using UMKBCoreAPI.Models.Api.Responses.Anj;
using UMKBCoreAPI.Models.Api.Responses.Shared;
using UMKBCryptography;

namespace ValteVik.EMC.ECP.Methods
{
    /// <summary>
    /// Формализация
    /// </summary>
    public static class ConceptsFormalization
    {
        /// <summary>
        /// Result of FormalizationDrug: on success concepts is filled and alert stays null; when
        /// the search fails, alert is set and concepts is left null.
        /// </summary>
        public class AnswerDrug
        {
            public System.Collections.Generic.List<Drug> concepts { get; set; }
            public Alert alert { get; set; } = null;
        }

        /// <summary>
        /// Same shape as AnswerDrug, used by the generic Formalization methods.
        /// </summary>
        public class AnswerConcept
        {
            public System.Collections.Generic.List<Concept> concepts { get; set; }
            public Alert alert { get; set; } = null;
        }


        public static AnswerDrug FormalizationDrug(
        System.Collections.Generic.List<Drug> concepts,
        System.Collections.Generic.List<ushort> libs,
        string prefix,
        TypeId typeId,
        Encryptor service,
        string locale,
        string KeyConceptList
    )
        {
            var answer = new AnswerDrug();
            // formalizationMaps maps each unique key to its item; keysByName maps each name to be
            // searched to the keys of all items carrying that name.
            var formalizationMaps = new System.Collections.Generic.Dictionary<string, Drug>();
            var keysByName = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>();

            // count is shared by the whole loop and only grows, so generated keys never go back to
            // a number already tried.
            int count = 0;
            var searchByName = false;

            // 1. Проверка корректности ключей и расшифровка идентификаторов
            for (var i = 0; i < concepts.Count; i++)
            {
                if (string.IsNullOrEmpty(concepts[i].key) ||
                    formalizationMaps.ContainsKey(concepts[i].key))
                {
                    // An empty or already-used key is replaced by prefix_count, and count is
                    // bumped until that key is free; with prefix "d" and keys "", "", "a" the
                    // items become d_0, d_1 (d_0 was taken) and a.
                    concepts[i].key = $"{prefix}_{count}";

                    while (formalizationMaps.ContainsKey(concepts[i].key))
                    {
                        count++;
                        concepts[i].key = $"{prefix}_{count}";
                    }
                }

                // Keys are unique at this point, even when a later item carries a key equal to one
                // generated earlier, so Add never meets a duplicate.
                formalizationMaps.Add(concepts[i].key, concepts[i]);

                searchByName = false;

                // An empty id or TypeId.None sends the item to name search; a typeId with no case
                // below leaves the id untouched and searches nothing.
                if (string.IsNullOrEmpty(concepts[i].id) || typeId == TypeId.None)
                {
                    searchByName = true;
                }
                else
                {
                    switch (typeId)
                    {
                        case TypeId.BigId:
                            {
                                try
                                {
                                    concepts[i].id = service.DecryptBigId(concepts[i].id).ToString();
                                }
                                catch
                                {
                                    // A failed decryption keeps the original id string and falls
                                    // back to name search.
                                    searchByName = true;
                                }
                                break;
                            }
                        case TypeId.UlongId:
                            {
                                try
                                {
                                    concepts[i].id = service.DecryptLongId(concepts[i].id).ToString();
                                }
                                catch
                                {
                                    searchByName = true;
                                }
                                break;
                            }
                    }
                }

                if (searchByName)
                {
                    // Items with the same name share one search text; two drugs named "aspirin"
                    // give one entry holding both keys.
                    if (keysByName.ContainsKey(concepts[i].name))
                    {
                        keysByName[concepts[i].name].Add(concepts[i].key);
                    }
                    else
                    {
                        keysByName.Add(concepts[i].name, new System.Collections.Generic.List<string>() { concepts[i].key });
                    }
                }
            }

            // The remote search runs only when at least one item needs it; otherwise the answer is
            // built from the decrypted ids alone.
            if (keysByName.Count > 0)
            {
                // Texts is taken from keysByName in its enumeration order, and the result loop
                // below relies on that order when it pairs result i with keysByName.ElementAt(i).
                var request = new RequestSearchConceptList()
                {
                    Key = KeyConceptList,
                    Chain = 0,
                    Deep = 1,
                    Locale = locale,
                    Linguistics = 0,
                    Libs = new System.Collections.Generic.HashSet<ushort>(libs),
                    Texts = keysByName.Keys.ToList()
                };

                var response = CoreApi.UmkbApi.Anj.SearchConceptList(request);

                // Any code other than "200" ends the call with the alert, its message prefixed
                // with the method name; concepts stays null, and ids already decrypted above
                // remain changed in the caller's objects.
                if (response.Alert != null && response.Alert.Code != "200")
                {
                    answer.alert = response.Alert;
                    answer.alert.Message = $"Umkb.SearchConceptList: {answer.alert.Message}";

                    return answer;
                }

                SearchConcept concept = null;

                for (var i = 0; i < response.Result.Count; i++)
                {
                    concept = null;

                    // A name with no candidates is skipped: items searched because their id was
                    // empty are dropped by the final filter, while those whose id failed to
                    // decrypt, or that came with TypeId.None, keep their original id and stay.
                    if (response.Result[i] == null || response.Result[i].Count == 0)
                    {
                        continue;
                    }
                    else
                    {
                        // The first candidate is the default, replaced by the first later
                        // candidate from libs[0]; libs must therefore be non-empty whenever a
                        // result holds more than one candidate.
                        concept = response.Result[i][0];

                        for (var j = 1; j < response.Result[i].Count; j++)
                        {
                            if (response.Result[i][j].Lib == libs[0])
                            {
                                concept = response.Result[i][j];
                                break;
                            }
                        }

                        foreach (var key in keysByName.ElementAt(i).Value)
                        {
                            switch (typeId)
                            {
                                case TypeId.BigId:
                                    {
                                        // BigId items get Lib multiplied by Libs._Base plus the
                                        // concept Id, stored as a plain string.
                                        formalizationMaps[key].id = (concept.Lib * (uint)Libs._Base + concept.Id).ToString();

                                        break;
                                    }
                                default:
                                    {
                                        // Every other typeId, None and UlongId included, gets Id *
                                        // 10000 + Lib; for Id 42 and Lib 3 that is 420003.
                                        formalizationMaps[key].id = (concept.Id * 10000ul + concept.Lib).ToString();

                                        break;
                                    }
                            }

                            formalizationMaps[key].name = concept.Name;
                            // name takes the matched concept's name, while namesearch keeps the
                            // text that was actually searched.
                            formalizationMaps[key].namesearch = keysByName.ElementAt(i).Key;
                            formalizationMaps[key].level = concept.Idlevel;

                            // An enum cast of an undefined value prints as its number, so type is
                            // set only when Lib is a named Libs member and otherwise keeps its
                            // previous value.
                            var typeName = ((Libs)concept.Lib).ToString();

                            if (!typeName.Equals(concept.Lib.ToString()))
                            {
                                formalizationMaps[key].type = typeName;
                            }
                        }
                    }
                }
            }

            // Only items with a non-empty id are returned; these ids are plain, whether decrypted
            // or built from the search.
            answer.concepts = formalizationMaps.Values.Where(x => !string.IsNullOrEmpty(x.id)).ToList();

            return answer;
        }

        public static AnswerConcept Formalization(
        System.Collections.Generic.List<Concept> concepts,
        System.Collections.Generic.List<ushort> libs,
        string prefix,
        TypeId typeId,
        Encryptor service,
        string locale,
        string KeyConceptList
    )
        {
            // Searches with depth 1, the same depth FormalizationDrug always uses.
            return Formalization(concepts, libs, prefix, typeId, service, 1, locale, KeyConceptList);
        }

        public static AnswerConcept Formalization(
            System.Collections.Generic.List<Concept> concepts,
            System.Collections.Generic.List<ushort> libs,
            string prefix,
            TypeId typeId,
            Encryptor service,
            int deep,
            string locale,
            string KeyConceptList
        )
        {
            // The body matches FormalizationDrug except for the configurable search depth and the
            // list that is returned.
            var answer = new AnswerConcept();
            var formalizationMaps = new System.Collections.Generic.Dictionary<string, Concept>();
            var keysByName = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>();

            int count = 0;

            // 1. Проверка корректности ключей и расшифровка идентификаторов
            for (var i = 0; i < concepts.Count; i++)
            {
                // Key repair follows the same prefix_count rule, so every item leaves with a key
                // unique within this call.
                if (string.IsNullOrEmpty(concepts[i].key) ||
                    formalizationMaps.ContainsKey(concepts[i].key))
                {
                    concepts[i].key = $"{prefix}_{count}";

                    while (formalizationMaps.ContainsKey(concepts[i].key))
                    {
                        count++;
                        concepts[i].key = $"{prefix}_{count}";
                    }
                }

                formalizationMaps.Add(concepts[i].key, concepts[i]);

                var searchByName = false;

                if (string.IsNullOrEmpty(concepts[i].id) || typeId == TypeId.None)
                {
                    searchByName = true;
                }
                else
                {
                    switch (typeId)
                    {
                        case TypeId.BigId:
                            {
                                try
                                {
                                    concepts[i].id = service.DecryptBigId(concepts[i].id).ToString();
                                }
                                catch
                                {
                                    searchByName = true;
                                }
                                break;
                            }
                        case TypeId.UlongId:
                            {
                                try
                                {
                                    concepts[i].id = service.DecryptLongId(concepts[i].id).ToString();
                                }
                                catch
                                {
                                    searchByName = true;
                                }
                                break;
                            }
                    }
                }

                if (searchByName)
                {
                    if (keysByName.ContainsKey(concepts[i].name))
                    {
                        keysByName[concepts[i].name].Add(concepts[i].key);
                    }
                    else
                    {
                        keysByName.Add(concepts[i].name, new System.Collections.Generic.List<string>() { concepts[i].key });
                    }
                }
            }

            if (keysByName.Count > 0)
            {
                var request = new RequestSearchConceptList()
                {
                    Key = KeyConceptList,
                    Chain = 0,
                    Deep = deep,
                    Locale = locale,
                    Linguistics = 0,
                    Libs = new System.Collections.Generic.HashSet<ushort>(libs),
                    Texts = keysByName.Keys.ToList()
                };

                var response = CoreApi.UmkbApi.Anj.SearchConceptList(request);

                // Same error exit as FormalizationDrug: the alert is returned with concepts left
                // null.
                if (response.Alert != null && response.Alert.Code != "200")
                {
                    answer.alert = response.Alert;
                    answer.alert.Message = $"Umkb.SearchConceptList: {answer.alert.Message}";

                    return answer;
                }

                SearchConcept concept = null;

                for (var i = 0; i < response.Result.Count; i++)
                {
                    concept = null;

                    if (response.Result[i] == null || response.Result[i].Count == 0)
                    {
                        continue;
                    }
                    else
                    {
                        concept = response.Result[i][0];

                        for (var j = 1; j < response.Result[i].Count; j++)
                        {
                            if (response.Result[i][j].Lib == libs[0])
                            {
                                concept = response.Result[i][j];
                                break;
                            }
                        }

                        foreach (var key in keysByName.ElementAt(i).Value)
                        {
                            switch (typeId)
                            {
                                case TypeId.BigId:
                                    {
                                        formalizationMaps[key].id = (concept.Lib * (uint)Libs._Base + concept.Id).ToString();

                                        break;
                                    }
                                default:
                                    {
                                        formalizationMaps[key].id = (concept.Id * 10000ul + concept.Lib).ToString();

                                        break;
                                    }
                            }

                            formalizationMaps[key].name = concept.Name;
                            formalizationMaps[key].namesearch = keysByName.ElementAt(i).Key;
                            formalizationMaps[key].level = concept.Idlevel;

                            var typeName = ((Libs)concept.Lib).ToString();

                            if (!typeName.Equals(concept.Lib.ToString()))
                            {
                                formalizationMaps[key].type = typeName;
                            }
                        }
                    }
                }
            }

            // Unlike FormalizationDrug, every item is returned, including ones whose name search
            // found nothing and so may still have an empty id.
            answer.concepts = formalizationMaps.Values.ToList();

            return answer;
        }
    }
}
