using ValteVik.EMC.Requests;
using UMKBRequests;

namespace ValteVik.EMC.Responses
{
    /// <summary>
    /// Ответ при добавлении протоколов типа protoM
    /// </summary>
    public class ResponseAddProtoM
    {
        /// <summary>
        /// Сообщение об обработке запроса
        /// </summary>
        /// <example>
        /// Пример ответа: [{"message":"1.2.3.4.","code":"0"},{"message":"добавлен 1 док в плату","code":"200"}]
        /// </example>
        public Alert alert { get; set; }

        /// <summary>
        /// Двухуровневый массив тегов результата обработки каждого документа 
        /// первый – сквозного по запросу
        /// второй – в рамках одного документа.
        /// </summary>
        /// <example>
        /// ("addpr",1,1,1,"закрытых 0; открытых 0; всего 1")
        ///  "код обработки запроса", "оплачено строк", "закрыто была", "закрыто стало", "стало доступно запросов"
        /// </example>
        public Alert[] alerts { get; set; }

        /// <summary>
        /// Массив сообщений об ошибках при работе с элементами первого уровня каждого добавляемого документа, с отсчетом номеров элементов с 0.		 
        /// </summary>
        public Alert[][] alertslvl2 { get; set; }
    }
}
