using UMKBRequests;

namespace ValteVik.EMC.Responses
{
    /// <summary>
    /// Класс для ответа при создании пациента в УМКБ
    /// </summary>
    public class ResponseCrPatient
    {
        /// <summary>
        /// Сообщение об обработке запроса
        /// </summary>
        public Alert alert { get; set; }
        /// <summary>
        /// Id созданного пациента
        /// </summary>
        public string patId { get; set; }
    }
}
