using System.Collections.Generic;
using UMKBCoreAPI.Models.Api.Responses;

namespace ValteVik.EMC.ECP.Models.MIS
{
    /// <summary>
    /// Starts with a success alert whose Sticky is false. patient, drugs and url stay null until
    /// assigned.
    /// </summary>
    public class ActualResponse
    {
        /// <summary>
        /// Alert
        /// </summary>
        public Alert alert { get; set; } = new Alert() { Code = "200", Level = "success", Sticky = false };
        /// <summary>
        /// Пациент
        /// </summary>
        public MisPatient patient { get; set; }
        /// <summary>
        /// Препараты
        /// </summary>
        public List<MisDrug> drugs { get; set; }
        /// <summary>
        /// url
        /// </summary>
        public string url { get; set; }
    }
}
