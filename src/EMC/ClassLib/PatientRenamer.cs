using ECPLib.Common.Patient.Models;
using System;
using System.Threading.Tasks;
using ValteVik.EMC.Modeling;
using ValteVik.EMC.Requests;

namespace ValteVik.EMC.ClassLib
{
    /// <summary>
    /// Renames objects in the knowledge-base model through ModelingWorker and CoreApi.UmkbApi.
    /// </summary>
    public static class PatientRenamer
    {
        /// <summary>
        /// Gives the object renameObj.idlib the name renameObj.NewName. The model is reached
        /// through CoreApi.UmkbApi, which holds its own address, so url is not read.
        /// </summary>
        public static SMCore.Global.Models.Alert RenameObj(ReqRenameObj req, string url)
        {
            var patient = new Patient { id = req.renameObj.idlib.ToString(), name = req.renameObj.NewName };
            var res = ModelingWorker.RenamePatient(patient, 0, false).Result;
            return (SMCore.Global.Models.Alert)res.Alert;
        }

        /// <summary>
        /// Writes the patient's name, its parts and contacts to the model (the name rebuilt from
        /// its parts when rebuildName is set). A failed rename throws only when throwOnError is set.
        /// </summary>
        public static async Task<IResult<Patient>> RenameObjV2Async(Patient patient, string key, bool rebuildName, int? user, bool throwOnError)
        {
            var res = await ModelingWorker.RenamePatient(patient, user ?? 0, rebuildName);
            if (throwOnError && res.Alert != null && res.Alert.Code != "200")
                throw new Exception(res.Alert.Message);
            return res;
        }
    }
}
