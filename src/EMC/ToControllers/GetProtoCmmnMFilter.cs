/*
 * Retrieves general protocols matching a filter from UMKB Core. Get posts a serialized
 * ReqProtoByFilter to EMCConsts.GetDocCmmnMF and GetDev to EMCConsts.GetDocCmmnMFDev. Both parse
 * the answer into a ResponseEMCDocMF, a flat docs list of EMCProtoM with one alert. A null request
 * yields code "0". A post exception or a parse error yields code "500" carrying the exception
 * message. No state is kept between calls.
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
    /// Класс для обработки общего протокола с фильтрацией из UMKB Core
    /// </summary>
    public static class GetProtoCmmnMFilter
    {
        /// <summary>
        /// Запрос на получение общего протокола с фильтрацией из UMKB Core
        /// </summary>
        /// <param name="args">Объект запроса</param>
        /// <returns></returns>
        public static ResponseEMCDocMF Get(ReqProtoByFilter args)
        {
            // Returning before serialization means a null filter costs no network call.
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

            // The filter object is posted as is. Any checking of its fields is left to the server.
            string jsonString = JsonConvert.SerializeObject(args);
            Utils.Result Response = Utils.Post(EMCConsts.GetDocCmmnMF, jsonString, "application/json", 1200000);

            // Response.Exception signals a failed post. When it is set, Answer is ignored.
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
                    // When the answer omits subproto or subjects for a protocol, those properties
                    // keep their empty-list initializers. A null result from the parser is
                    // returned without an alert.
                    ResponseEMCDocMF? JsonResponse = JsonConvert.DeserializeObject<ResponseEMCDocMF>(Response.Answer);
                    return JsonResponse;
                }
                catch (Exception exception)
                {
                    // Parse errors share code "500" with transport errors, so the message is the
                    // only distinction.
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
        /// Запрос на получение общего протокола с фильтрацией из UMKB Core
        /// </summary>
        /// <param name="args">Объект запроса</param>
        /// <returns></returns>
        public static ResponseEMCDocMF GetDev(ReqProtoByFilter args)
        {
            // Repeats Get against the Dev endpoint.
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
            // GetDocCmmnMFDev is the only change from Get.
            Utils.Result Response = Utils.Post(EMCConsts.GetDocCmmnMFDev, jsonString, "application/json", 1200000);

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
                    // Parsed into the same ResponseEMCDocMF shape as Get's answer.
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
