/*
 * Fetches a combined general protocol for a patient from UMKB Core. Get posts to
 * EMCConsts.GetDocCmmnM and GetDev to EMCConsts.GetDocCmmnMDev. A ReqProtoCommon goes in as JSON,
 * and the answer is parsed into a ResponseProtoCommon whose docs are lists of EMCProtoM lists,
 * alongside patientfields. A null request yields code "0". A transport exception or a parse error
 * yields code "500" with the exception text. The two methods share no state.
 */
using ValteVik.EMC.ECP.Req;
using ValteVik.EMC.Requests;
using ValteVik.EMC.Responses;
using Newtonsoft.Json;
using System;
using UMKBRequests;

namespace ValteVik.EMC.ToControllers
{
    /// <summary>
    /// Класс для обработки общего протокола из UMKB Core
    /// </summary>
    public static class GetProtoCmmnM
    {
        /// <summary>
        /// Запрос на получение общего протокола из UMKB Core
        /// </summary>
        /// <param name="args">Объект запроса</param>
        /// <returns></returns>
        public static ResponseProtoCommon Get(ReqProtoCommon args)
        {
            // Guarding here keeps a null from being serialized and posted. The "0" code marks bad
            // input rather than a server failure.
            if (args == null)
            {
                ResponseProtoCommon ResponseArgsError = new()
                {
                    alert = new()
                    {
                        message = "ARGS MUST BE NOT NULL",
                        code = "0"
                    }
                };
                return ResponseArgsError;
            }

            // The request is sent exactly as Newtonsoft renders it, with no extra fields.
            string jsonString = JsonConvert.SerializeObject(args);
            Utils.Result Response = Utils.Post(EMCConsts.GetDocCmmnM, jsonString, "application/json", 1200000);

            // A transport failure arrives as Response.Exception, not as a thrown error, and is
            // turned into the alert here.
            if (Response.Exception != null)
            {
                ResponseProtoCommon ResponseException = new()
                {
                    alert = new()
                    {
                        message = Response.Exception.Message,
                        code = "500"
                    }
                };
                return ResponseException;
            }
            else
            {
                try
                {
                    // Newtonsoft rebuilds the nested docs lists. Any EMCProtoM missing subproto or
                    // subjects in the answer keeps the empty lists from its initializers instead
                    // of null.
                    ResponseProtoCommon? JsonResponse = JsonConvert.DeserializeObject<ResponseProtoCommon>(Response.Answer);
                    return JsonResponse;
                }
                catch (Exception exception)
                {
                    // A malformed answer also maps to "500", so callers see one code for both
                    // network and parse failures.
                    ResponseProtoCommon ResponseException = new()
                    {
                        alert = new()
                        {
                            message = exception.Message,
                            code = "500"
                        }
                    };
                    return ResponseException;
                }
            }
        }

        /// <summary>
        /// Запрос на получение общего протокола из UMKB Core
        /// </summary>
        /// <param name="args">Объект запроса</param>
        /// <returns></returns>
        public static ResponseProtoCommon GetDev(ReqProtoCommon args)
        {
            // Identical to Get apart from the Dev endpoint.
            if (args == null)
            {
                ResponseProtoCommon ResponseArgsError = new()
                {
                    alert = new()
                    {
                        message = "ARGS MUST BE NOT NULL",
                        code = "0"
                    }
                };
                return ResponseArgsError;
            }

            string jsonString = JsonConvert.SerializeObject(args);
            // GetDocCmmnMDev replaces GetDocCmmnM. The body, content type and 1200000 argument are
            // unchanged.
            Utils.Result Response = Utils.Post(EMCConsts.GetDocCmmnMDev, jsonString, "application/json", 1200000);

            if (Response.Exception != null)
            {
                ResponseProtoCommon ResponseException = new()
                {
                    alert = new()
                    {
                        message = Response.Exception.Message,
                        code = "500"
                    }
                };
                return ResponseException;
            }
            else
            {
                try
                {
                    // A null parse result is returned unchanged, as in Get.
                    ResponseProtoCommon? JsonResponse = JsonConvert.DeserializeObject<ResponseProtoCommon>(Response.Answer);
                    return JsonResponse;
                }
                catch (Exception exception)
                {
                    ResponseProtoCommon ResponseException = new()
                    {
                        alert = new()
                        {
                            message = exception.Message,
                            code = "500"
                        }
                    };
                    return ResponseException;
                }
            }
        }
    }
}
