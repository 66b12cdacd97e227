using UMKBCoreAPI.Models.Api.Responses;

namespace ValteVik.EMC.ECP.Models.MIS
{
    /// <summary>
    /// alert is a field initialised to success. danger, url and protocol are nullable and stay null
    /// when not set.
    /// </summary>
    public class CheckResponse
    {
        /// <summary>
        /// Индекс опасности
        /// </summary>
        public double? danger { get; set; }
        /// <summary>
        /// Содержит значение Url
        /// </summary>
        public string? url { get; set; }
        /// <summary>
        /// Протокол
        /// </summary>
        public string? protocol { get; set; }
        /// <summary>
        /// Alert
        /// </summary>
        public Alert alert = new Alert() { Code = "200", Level = "success" };
    }
}
