using System.Collections.Generic;
using UMKBRequests;

namespace ValteVik.EMC.Responses
{
    /// <summary>
    /// Класс для ответа типа ResponseListULDP
    /// </summary>
    public class ResponseListULDP
    {
        /// <summary>
        /// Сообщение об обработке запроса
        /// </summary>
        public Alert alerts { get; set; }

        /// <summary>
        /// Справочник имен библиотек
        /// </summary>
        public Dictionary<string, string> names { get; set; }

        /// <summary>
        /// Получен список списков id и типов единиц учета пользовательских документов (уд [[idlib, type, level]])
        /// </summary>
        public List<ListULDP> userobjs { get; set; }
    }

    /// <summary>
    /// Класс для десериализации ответа, полученного от UMKB.
    /// </summary>
    public class ListULDP
    {
        /// <summary>
        /// idibs раздела к которому относится данный документ/раздел/серия/пункт
        /// в виде строки "aaaa_bbbbbbbb", состоящий из id библиотеки в которой он определен (4 цифры) и id в
        /// этой библиотеке в десятичной системе счисления (8 цифр).
        /// Если библиотека не определена, то вместо aaaa пишется 0.
        /// </summary>
        public string idlib { get; set; }

        /// <summary>
        /// тип документа
        /// </summary>
        public string type { get; set; }

        /// <summary>
        /// Уровень
        /// </summary>
        public string level { get; set; }
        /// <summary>
        /// список списков idibs пунктов и/или документов
        /// </summary>
        public List<ListULDP> idlibs { get; set; }
    }
}
