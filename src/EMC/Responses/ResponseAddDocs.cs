using ValteVik.EMC.Requests;
using System.Collections.Generic;
using UMKBRequests;

namespace ValteVik.EMC.Responses
{
    /// <summary>
    /// Класс для ответа при добавлении документа в УМКБ типа protoM 
    /// </summary>
    public class ResponseAddDocs
    {
        /// <summary>
        /// Сообщение об обработке запроса
        /// </summary>
        public Alert alert { get; set; }

        /// <summary>
        /// Id добавленных документов
        /// </summary>
        public List<string> docids { get; set; }
    }
}
