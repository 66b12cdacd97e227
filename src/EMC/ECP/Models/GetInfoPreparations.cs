using System.Collections.Generic;
using ECPLib.Common.Drugs.Models;
using ECPLib.Common.Patient.Models;
using UMKBCryptography;

namespace ValteVik.EMC.ECP.Models
{
    /// <summary>
    /// A patient's actual prescriptions: the patient, liquids and drugs, all encrypted.
    /// </summary>
    public class GetInfoPreparations
    {
        public Patient patient { get; set; }
        public List<Drug> liquids { get; set; } = new List<Drug>();
        public List<Drug> drugs { get; set; } = new List<Drug>();
        public bool? is_collector_available { get; set; }
    }

    /// <summary>
    /// Internal parameters of a check: interface messages by id and the id encryptor.
    /// </summary>
    public class InternalLogicData
    {
        public Dictionary<uint, string> InterfaceMessages { get; set; } = new Dictionary<uint, string>();
        public Encryptor Service { get; set; }
    }
}
