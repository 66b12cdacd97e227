using System.Collections.Generic;

namespace ValteVik.EMC.ECP.Models.MIS
{
    /// <summary>
    /// Детали запроса к ЭКП
    /// </summary>
    public class ParseRequest
    {
        /// <summary>
        /// Ключ МИС
        /// </summary>
        public string key { get; set; }
        /// <summary>
        /// Строка текстов строк с препаратами
        /// </summary>
        public List<string> texts { get; set; }
        /// <summary>
        /// Язык - "ru"/"kk" и т.д. По умолчанию - "ru"
        /// </summary>
        public string lang { get; set; } = "ru";
        /// <summary>
        /// Авторизационный ключ МИС - для текущего аккаунта - отправлять в кабинет пользователя ЭКП
        /// </summary>
        public string authkey { get; set; }
    }
}
