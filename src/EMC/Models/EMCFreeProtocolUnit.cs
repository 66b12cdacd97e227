/*
 * Carries the data for a free-form protocol: its misId, idInMIS and patient ids, the protocol name
 * and text, the parent and header ids as strings, and the EMCProtoM record itself.
 */
using ECPLib.Common.Patient.Models;
using ValteVik.EMC.Requests;

namespace ValteVik.EMC.Models
{
    /// <summary>
    /// Тип данных для успешно создаваемого свободного протокола
    /// </summary>
    public class EMCFreeProtocolUnit
    {
        public ulong? misId { get; set; }
        public ulong? idInMIS { get; set; }
        public ulong? patientId { get; set; }
        public string protocolName { get; set; }
        public string text { get; set; }
        public string ParentId { get; set; }
        public string HeaderId { get; set; }
        public EMCProtoM protocol { get; set; }
    }
}
