/*
 * Sends a patient-creation request to a remote endpoint as JSON and returns the parsed
 * ResponseСrObj, reporting failures through its alerts field instead of throwing.
 */
using ValteVik.EMC.Requests;
using ValteVik.EMC.Responses;
using UMKBRequests;
using System;
using ECPLib.Common.Patient.Models;
using Newtonsoft.Json;
using ECPLib.Common.General.Models;
namespace ValteVik.EMC.ToControllers
{
    public static class AddPatient
    {
       
        
        public static ResponseСrObj Get(RequestCrObj args)
        {
            // A null request is rejected with code "0" before any network call.
            if(args == null)
            {
                return new ResponseСrObj() { alerts = new Alert() { message = "ARGS MUST BE NOT NULL", code = "0" } };
            }
            
            // The body is the serialized request object; the last argument is 1200 * 1000 =
            // 1,200,000.
            var req = ECP.Req.Utils.Post(EMCConsts.AddPat, JsonConvert.SerializeObject(args), "application/json", 1200 * 1000);

            // Transport failures are reported with code "500" and the exception text, and the
            // answer is not read.
            if(req.Exception != null)
            {
                return new ResponseСrObj()
                {

                    alerts = new Alert()
                    {
                        message = req.Exception.Message,
                        code = "500"
                    }

                };
            }

            // A body that cannot be parsed also yields code "500"; a body of JSON null
            // deserializes to null, which is returned as is.
            try
            {
                return JsonConvert.DeserializeObject<ResponseСrObj>(req.Answer);
            }
            catch (Exception e)
            {
                return new ResponseСrObj() { alerts = new Alert() { message = e.Message, code = "500" } };
            }
            
           
        }

        /// <summary>
        /// Identical to Get apart from the target address, EMCConsts.AddPatDev.
        /// </summary>
        public static ResponseСrObj GetDev(RequestCrObj args)
        {
            if (args == null)
            {
                return new ResponseСrObj() { alerts = new Alert() { message = "ARGS MUST BE NOT NULL", code = "0" } };
            }

            var req = ECP.Req.Utils.Post(EMCConsts.AddPatDev, JsonConvert.SerializeObject(args), "application/json", 1200 * 1000);

            if (req.Exception != null)
            {
                return new ResponseСrObj()
                {

                    alerts = new Alert()
                    {
                        message = req.Exception.Message,
                        code = "500"
                    }

                };
            }

            try
            {
                return JsonConvert.DeserializeObject<ResponseСrObj>(req.Answer);
            }
            catch (Exception e)
            {
                return new ResponseСrObj() { alerts = new Alert() { message = e.Message, code = "500" } };
            }

        }



    }
}
