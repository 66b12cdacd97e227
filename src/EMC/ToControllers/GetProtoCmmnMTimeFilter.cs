/*
 * Retrieves general protocols whose timestamps fall in a span given by ReqProtoByDateSpan. Get
 * posts to EMCConsts.GetDocCmmnMFT and GetDev to EMCConsts.GetDocCmmnMFTDev. The answer is parsed
 * into ResponseEMCDocMF, the same type the plain filter controller uses. A null request yields
 * code "0". A transport exception or a parse error yields code "500" with the exception text.
 * Calls are independent and share no state.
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
    /// A static holder for the two time-span calls, with no fields and no setup.
    /// </summary>
    public static class GetProtoCmmnMTimeFilter
    {

        /// <summary>
        /// Запрос на получение общего протокола с фильтрацией по таймстемпу из UMKB Core
        /// </summary>
        /// <param name="args">Объект запроса</param>
        /// <returns></returns>
        public static ResponseEMCDocMF Get(ReqProtoByDateSpan args)
        {
            // A null span is rejected locally with code "0" before anything is sent.
            if (args == null)
            {
                ResponseEMCDocMF ResponseArgsError = new()
                {
                    alert = new()
                    {
                        message = "ARGS MUST BE NOT NULL",
                        code = "0"
                    }
                };
                return ResponseArgsError;
            }

            // The span object is sent exactly as Newtonsoft writes it. Its bounds are not checked
            // here.
            string jsonString = JsonConvert.SerializeObject(args);
            Utils.Result Response = Utils.Post(EMCConsts.GetDocCmmnMFT, jsonString, "application/json", 1200000);

            // Utils.Post reports failure through Exception. A set Exception means Answer is not
            // consulted.
            if (Response.Exception != null)
            {
                ResponseEMCDocMF ResponseException = new()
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
                    // A parser result of null is handed back as is, with no alert filled in.
                    ResponseEMCDocMF? JsonResponse = JsonConvert.DeserializeObject<ResponseEMCDocMF>(Response.Answer);
                    return JsonResponse;
                }
                catch (Exception exception)
                {
                    // An unparsable answer maps to "500", the same code as a failed post.
                    ResponseEMCDocMF ResponseException = new()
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
        /// Запрос на получение общего протокола с фильтрацией по таймстемпу из UMKB Core
        /// </summary>
        /// <param name="args">Объект запроса</param>
        /// <returns></returns>
        public static ResponseEMCDocMF GetDev(ReqProtoByDateSpan args)
        {
            // Same steps as Get. Only the endpoint constant differs.
            if (args == null)
            {
                ResponseEMCDocMF ResponseArgsError = new()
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
            // GetDocCmmnMFTDev replaces GetDocCmmnMFT, and the other arguments are unchanged.
            Utils.Result Response = Utils.Post(EMCConsts.GetDocCmmnMFTDev, jsonString, "application/json", 1200000);

            if (Response.Exception != null)
            {
                ResponseEMCDocMF ResponseException = new()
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
                    // Produces the same ResponseEMCDocMF shape as the main endpoint.
                    ResponseEMCDocMF? JsonResponse = JsonConvert.DeserializeObject<ResponseEMCDocMF>(Response.Answer);
                    return JsonResponse;
                }
                catch (Exception exception)
                {
                    ResponseEMCDocMF ResponseException = new()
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
