using MongoDB.Bson.Serialization.Attributes;
using System.Collections.Generic;

namespace ValteVik.EMC.Requests
{
    /// <summary>
    /// Класс для добавления выгрузки по медкарте в UMKB Core
    /// </summary>
    public class EMCDocumentM
    {
        /// <summary>
        /// UMKB ID пациента
        /// </summary>
        public ulong patient { get; set; }

        /// <summary>
        /// Массив протоколов типа protoM
        /// </summary>
        public List<EMCProtoM> protocols { get; set; }
    }
}
