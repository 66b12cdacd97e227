/*
 * Posts a request for adding documents as JSON to a remote endpoint and returns the parsed
 * ResponseAddProtoM, putting failures into its alert property rather than throwing.
 */
using ValteVik.EMC.Requests;
using ValteVik.EMC.Responses;
using UMKBRequests;
using System;
using Newtonsoft.Json;

namespace ValteVik.EMC.ToControllers
{
    public static class AddProtoCmmnM
    {
       
        /// <summary>
        /// This response type names its error field alert, singular, unlike the alerts field of
        /// ResponseСrObj.
        /// </summary>
        public static ResponseAddProtoM Get(RequestAddEmcdocsM args)
        {
            // Null input returns code "0" without contacting the server.
            if (args == null)
            {
                return new ResponseAddProtoM()
                { alert = new Alert() { message = "ARGS MUST BE NOT NULL", code = "0" } };
            }


            // Uses the same 1200 * 1000 final argument as the patient calls, here aimed at
            // EMCConsts.AddDocCmmnM.
            var req = ECP.Req.Utils.Post(EMCConsts.AddDocCmmnM, JsonConvert.SerializeObject(args), "application/json", 1200 * 1000);

            // A failed request becomes code "500" carrying the exception message, and the answer
            // is not read.
            if(req.Exception != null)
            {
                
                return new ResponseAddProtoM(){
                    alert =    new Alert()
                    {
                        message = req.Exception.Message,
                        code = "500"
                }
                };

            }

            // Parse errors are caught and also reported as code "500"; a JSON null body returns
            // null.
            try
            {
                return JsonConvert.DeserializeObject<ResponseAddProtoM>(req.Answer);
            }
            catch (Exception e)
            {
                return new ResponseAddProtoM()
                {
                    alert = new Alert()
                    {
                        message = e.Message,
                        code = "500"
                    }
                };

            }


        }

        /// <summary>
        /// Same flow as Get, but posts to EMCConsts.AddDocCmmnMDev.
        /// </summary>
        public static ResponseAddProtoM GetDev(RequestAddEmcdocsM args)
        {
            if (args == null)
            {
                return new ResponseAddProtoM()
                { alert = new Alert() { message = "ARGS MUST BE NOT NULL", code = "0" } };
            }


            var req = ECP.Req.Utils.Post(EMCConsts.AddDocCmmnMDev, JsonConvert.SerializeObject(args), "application/json", 1200 * 1000);

            if (req.Exception != null)
            {

                return new ResponseAddProtoM()
                {
                    alert = new Alert()
                    {
                        message = req.Exception.Message,
                        code = "500"
                    }
                };

            }

            try
            {
                return JsonConvert.DeserializeObject<ResponseAddProtoM>(req.Answer);
            }
            catch (Exception e)
            {
                return new ResponseAddProtoM()
                {
                    alert = new Alert()
                    {
                        message = e.Message,
                        code = "500"
                    }
                };

            }


        }


    }
}
