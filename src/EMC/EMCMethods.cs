using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using System.Collections.Generic;
using ValteVik.EMC.Requests;

namespace ValteVik.EMC {

    /// <summary>
    /// Методы расширения
    /// </summary>
    public static class EMCMethods {
        /// <summary>
        /// Метод MULT_FILTER наполнения SubMC по фильтрам (list string).
        /// Библиотека EMC Лечебные учреждения
        /// Библиотека EMC Лечебные учреждения Сатурн
        /// Библиотека EMC Лист ЛФ
        /// Библиотека EMC Сопутствующая лекарственная терапия
        /// Библиотека EMC Макеты протоколов
        /// </summary>
        /// <param name="StrList">Список id уровней табл. TL2.</param>
        /// <param name="ColName">Значение заголовка столбца Коллекции.</param>
        /// <returns>Возвращает BSONDocument </returns>
        public static BsonDocument MakeMultiFilter(List<string> StrList, string ColName) {
            // A null list gives a null filter rather than one that matches nothing, so callers
            // must check for it. An empty list gives {ColName: {$in: []}}, which matches no
            // document.
            if (StrList == null) return null;
            var bsonFilters = new List<BsonDocument>();
            foreach (var variable in StrList) {
                bsonFilters.Add(new BsonDocument(ColName, variable));
            }
            // Values come back out as strings, so the filter matches only string fields. For
            // example, ["5","7"] with "id" gives { id: { $in: ["5","7"] } }.
            var listMfId = bsonFilters.Select(x => x[ColName].ToString()).ToList();
            return new BsonDocument(ColName, new BsonDocument("$in", new BsonArray(listMfId)));
        }

        /// <summary>
        /// Метод MULT_FILTER наполнения SubMC по фильтрам (list long).
        /// Библиотека EMC Протоколы документов Характер НЗ
        /// </summary>
        /// <param name="StrList">Список id уровней табл. TL2.</param>
        /// <param name="ColName">Значение заголовка столбца Коллекции.</param>
        /// <returns>Возвращает BSONDocument </returns>
        public static BsonDocument MakeMultiFilter(List<long> StrList, string ColName) {
            if (StrList == null) return null;
            var bsonFilters = new List<BsonDocument>();
            foreach (var variable in StrList) {
                bsonFilters.Add(new BsonDocument(ColName, variable));
            }
            // Values stay Int64 here, and MongoDB compares $in by type, so this form does not
            // match ids stored as strings.
            var listMfId = bsonFilters.Select(x => x[ColName]).ToList();
            return new BsonDocument(ColName, new BsonDocument("$in", new BsonArray(listMfId)));
        }

        /// <summary>
        /// Метод MULT_FILTER наполнения SubMC по фильтрам (list EMCProtoM).
        /// Библиотека EMC Протоколы документов
        /// </summary>
        /// <param name="PrtList">Список id уровней табл. TL2.</param>
        /// <param name="ColName">Значение заголовка столбца Коллекции.</param>
        /// <returns>Возвращает BSONDocument </returns>
        public static BsonDocument MakeMultiFilter(List<EMCProtoM> PrtList, string ColName) {
            if (PrtList == null) return null;
            var bsonFilters = new List<BsonDocument>();
            foreach (var variable in PrtList) {
                bsonFilters.Add(new BsonDocument(ColName, variable._id));
            }
            // Each _id is turned into its string form before the $in, as in the string overload.
            var listMfId = bsonFilters.Select(x => x[ColName].ToString()).ToList();
            return new BsonDocument(ColName, new BsonDocument("$in", new BsonArray(listMfId)));
        }

        /// <summary>
        /// Фильтр коллекции Papilloma.Emc_Proto. Выбор _id & header из списка id & headers.
        /// </summary>
        /// <param name="StrList">Список id & headers.</param>
        /// <returns>Возвращает FilterDefinition типа EMCWay </returns>
        public static FilterDefinition<EMCProtoM> MakeFilterHeadersAndIds(List<string> StrList) {
            // A protocol matches when its _id or its header is one of the listed ids. The _id and
            // header tests are joined by $or, and an empty list matches nothing.
            FilterDefinition<EMCProtoM> filter =
                Builders<EMCProtoM>.Filter.In("_id", StrList)
                | Builders<EMCProtoM>.Filter.In("header", StrList);
            return filter;
        }
    }
}
