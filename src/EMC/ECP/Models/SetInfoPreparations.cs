using ECPLib.Common.Drugs.Models;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using UMKBCoreAPI.Models.Api.Responses;

using SMCommonUtils;
using System.Collections.Generic;
using ECPLib.Checkup.Models;
using MongoDB.Bson.Serialization.IdGenerators;
using ECPLib.Common.Patient.Models;
using System.Text.Json.Serialization;
using ValteVik.EMC.ECP.Controls;

namespace ValteVik.EMC.ECP.Models
{
    /// <summary>
    /// Stored record of one check, kept as a BSON document keyed by the string id. Members marked
    /// JsonIgnore are still written to BSON but are left out of JSON output.
    /// </summary>
    public class SetInfoPreparations
    {
        /// <summary>
        /// Индификтор записи
        /// </summary>
        [JsonIgnore]
        [BsonId] public string id { get; set; }
        /// <summary>
        /// статистика
        /// </summary>
        [JsonIgnore]
        [BsonElement] public string statistic { get; set; }
        /// <summary>
        /// Заголовок коллекции для cautionitems
        /// </summary>
        [BsonElement] public string cautiontitle { get; set; }
        /// <summary>
        /// Пациент
        /// </summary>
        [BsonElement] public Patient patient { get; set; }
        [BsonElement] public string key { get; set; }
        [BsonElement] public string authkey { get; set; }
        /// <summary>
        /// МИС
        /// </summary>
        [BsonElement] public string? misurl { get; set; }
        /// <summary>
        /// Код устройства
        /// </summary>
        [BsonElement] public string? device_id { get; set; }
        /// <summary>
        /// Идентификатор МИС
        /// </summary>
        [BsonElement] public string misid { get; set; }
        /// <summary>
        /// Протокол МИС
        /// </summary>
        [BsonElement] public string? misprotocol { get; set; }
        /// <summary>
        /// Клиника
        /// </summary>
        [BsonElement] public string? clinic_id { get; set; }
        /// <summary>
        /// Код клиники
        /// </summary>
        [BsonElement] public string? clinic_code { get; set; }
        /// <summary>
        /// Клиника
        /// </summary>
        [BsonElement] public string? clinic_name { get; set; }
        /// <summary>
        /// Отделение
        /// </summary>
        [BsonElement] public string? dep_id { get; set; }
        /// <summary>
        /// Код отделения
        /// </summary>
        [BsonElement] public string? dep_code { get; set; }
        /// <summary>
        /// Отделение
        /// </summary>
        [BsonElement] public string? dep_name { get; set; }
        /// <summary>
        /// Врач
        /// </summary>
        [BsonElement] public string? doctor_id { get; set; }
        /// <summary>
        /// Код врача
        /// </summary>
        [BsonElement] public string? doctor_code { get; set; }
        /// <summary>
        /// Врач
        /// </summary>
        [BsonElement] public string? doctor_name { get; set; }


        /// <summary>
        /// The default comes from local time when the object is constructed, so a loaded document
        /// that lacks this field gets the load time instead of the check time.
        /// </summary>
        [BsonElement]
        public long date { get; set; } = Converter.DateTimeToInt64(System.DateTime.Now);
        /// <summary>
        /// userid and patientid default to empty strings rather than null, and like id and
        /// statistic they stay out of JSON.
        /// </summary>
        [JsonIgnore]
        [BsonElement] public string userid { get; set; } = string.Empty;
        [JsonIgnore]
        [BsonElement] public string patientid { get; set; } = string.Empty;
        /// <summary>
        /// alert and drugs start as null while the collections below start empty, so code reading a
        /// fresh record must null-check these two.
        /// </summary>
        [BsonElement] public Alert alert { get; set; } = null;
        /// <summary>
        /// Протокол ЭКП
        /// </summary>
        [BsonElement] public List<Drug> drugs { get; set; } = null;
        /// <summary>
        /// Collections are created empty up front so entries can be added without a null check; a
        /// stored document that carries null for one of them replaces the empty instance with null.
        /// </summary>
        [BsonElement] public ADictionary<string, string> names { get; set; } = new ADictionary<string, string>();
        [BsonElement] public List<Warning> warnings { get; set; } = new List<Warning>();
        /// <summary>
        /// Лекарство/Список коротких описаний
        /// </summary>
        [BsonElement] public ADictionary<string, List<string>> description { get; set; } = new ADictionary<string, List<string>>();
        /// <summary>
        /// Лекарство/Список ссылок на источники (ключ и текст)-объединяет literature и outcome
        /// </summary>
        [BsonElement] public ADictionary<string, List<string>> literature { get; set; } = new ADictionary<string, List<string>>();
        /// <summary>
        /// Лекарство/Список ссылок на источники (ключ)
        /// </summary>
        [BsonElement] public ADictionary<string, List<string>> outcome { get; set; } = new ADictionary<string, List<string>>();
        /// <summary>
        /// Лекарство/Список полей анализов
        /// </summary>
        public ADictionary<string, HashSet<string>> fields { get; set; } = new ADictionary<string, HashSet<string>>();
        /// <summary>
        /// Список источников
        /// </summary>
        [BsonElement] public ADictionary<string, string> urls { get; set; } = new ADictionary<string, string>();
        /// <summary>
        /// A set, so adding the same caution twice keeps one entry; cautiontitle is the heading for
        /// this collection.
        /// </summary>
        [BsonElement] public HashSet<string> cautionitems { get; set; } = new HashSet<string>();

        [BsonElement] public ADictionary<string, string> hinttype { get; set; } = new ADictionary<string, string>();
        /// <summary>
        /// This default applies to every new record and to stored documents that lack the field.
        /// </summary>
        [BsonElement]
        public string service { get; set; } = "108";
        [BsonElement]
        public string? recipe { get; set; } = null;
        [BsonElement]
        public string? protocol { get; set; } = null;
        /// <summary>
        /// No BsonElement attribute here, but MongoDB's default class map still includes public
        /// read-write properties, so liquids is persisted too.
        /// </summary>
        public List<Drug> liquids { get; set; } = new List<Drug>();
        /// <summary>
        /// Флаг удаления
        /// </summary>
        [BsonElement]
        public bool repeal { get; set; } = false;
    }

    /// <summary>
    /// Numeric row used in tables. How value is read depends on where the item is used; unit is a
    /// code from the list below, with 0 meaning no unit.
    /// </summary>
    public class TableValueItem
    {
        public string? id { get; set; }
        public string? name { get; set; }
        /// <summary>
        /// В случае использования данных полей в лечебнйо записи - значение будет содержать мин. значение шкалы, max_scale макс, в остальных случаях - значение будет для поля value
        /// </summary>
        public double? value { get; set; }

        /// <summary>
        /// unit - ссылка на ед. изм - 0 - без единицы, 1 - %, 2 - сек., 3 - мин., 4 - час., 5 - дней, 6 - недель, 7 - месяц, 8 - год, 9 - мг/л, 10 - кг., 11 - мг., 12 - см., 13 - ммоль/л, 14 -  ммоль/сут, 15 - мл., 16 - мл/ч., 17 - мл/сут., 18 - г/л., 19 - U/L, 20 - ЕД/л, 21 - мкмоль/л, 22 - мкмоль/сут, 23 - fL, 24 - %/сут, 25 - кПа, 26 - гр/сут, 27 - млрд. кл./л
        /// </summary>
        public uint? unit { get; set; }
    }

}
