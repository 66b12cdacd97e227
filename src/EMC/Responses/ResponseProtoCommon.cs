using ValteVik.EMC.Requests;
using System.Collections.Generic;
using UMKBRequests;

namespace ValteVik.EMC.Responses
{
    /// <summary>
    /// Ответ на ReqProtoCommon запрос, где docs - список протоколов 
    /// </summary>
    public class ResponseProtoCommon
    {
        /// <summary>
        /// Протокол (объединенный общий протокол)
        /// </summary>
        public List<List<EMCProtoM>> docs { get; set; }

        /// <summary>
        /// Поля данных, которые есть у пациента
        /// </summary>
        public Dictionary<string, List<RespField>> patientfields { get; set; }

        /// <summary>
        /// Сообщение об обработке запроса
        /// </summary>
        public Alert alert { get; set; }
    }

    /// <summary>
    /// Класс для представления ответа с полем, его типом и значениями для пациента.
    /// </summary>
    public class RespField
    {
        /// <summary>
        /// Тип поля
        /// </summary>
        public string type { get; set; }

        /// <summary>
        /// Значение поля
        /// </summary>
        public string value { get; set; }

        /// <summary>
        /// Поле
        /// </summary>
        public string field { get; set; }
    }
}
