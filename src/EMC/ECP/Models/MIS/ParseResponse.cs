using System.Collections.Generic;
using UMKBCoreAPI.Models.Api.Responses;

namespace ValteVik.EMC.ECP.Models.MIS
{
    /// <summary>
    /// Ответ на запрос парсинга
    /// </summary>
    public class ParseResponse
    {
        /// <summary>
        /// Alert
        /// </summary>
        public Alert alert { get; set; } = new Alert() { Code = "200", Level = "success" };
        /// <summary>
        /// Препараты
        /// </summary>
        public List<MisDrug> drugs { get; set; } = new List<MisDrug>();
    }
}
