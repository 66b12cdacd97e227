/*
 * Sends a ReqEMCDocument, a patient id with its protocols, to UMKB Core and turns the reply into a
 * ResponseСrObj. GetToUMKB and GetToUMKBDev run the same steps and differ only in the endpoint
 * constant. Each rejects a null request, serializes it with Newtonsoft.Json, posts it through
 * Utils.Post, then deserializes the answer. A transport exception or a parse error becomes an
 * alert with code "500". Neither method keeps state, so they can be called in any order.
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
    /// Класс для обработки массива медкарт добавляемых в UMKB Core
    /// </summary>
    public static class AddProtoCommon
    {
        /// <summary>
        /// Запрос на добавление массива медкарт в UMKB Core
        /// </summary>
        /// <param name="args">Объект запроса</param>
        /// <returns></returns>
        public static ResponseСrObj GetToUMKB(ReqEMCDocument args)
        {
            // A null request never reaches the network. Its code "0" sets this input error apart
            // from the "500" failures below.
            if (args == null)
            {
                ResponseСrObj ResponseArgsError = new()
                {
                    alerts = new()
                    {
                        message = "ARGS MUST BE NOT NULL",
                        code = "0"
                    }
                };
                return ResponseArgsError;
            }

            // The whole document goes out as one JSON body, nested subjects, valueTable and facts
            // included. Newtonsoft reads its own attributes, not the Bson ones on these types.
            string jsonString = JsonConvert.SerializeObject(args);
            // 1200000 is the same value that every call in these controllers passes to Utils.Post.
            Utils.Result Response = Utils.Post(EMCConsts.AddDocUMKB, jsonString, "application/json", 1200000);

            // Exception is checked first, so Answer is never read after a failed post.
            if (Response.Exception != null)
            {
                ResponseСrObj ResponseException = new()
                {
                    alerts = new()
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
                    // The parsed object is returned as is. Its type is nullable, so a null result
                    // reaches the caller with no alert attached.
                    ResponseСrObj? JsonResponse = JsonConvert.DeserializeObject<ResponseСrObj>(Response.Answer);
                    return JsonResponse;
                }
                catch (Exception exception)
                {
                    // An answer that does not parse as ResponseСrObj ends here with code "500",
                    // the same code as a transport failure, so only the message tells the two
                    // apart.
                    ResponseСrObj ResponseException = new()
                    {
                        alerts = new()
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
        /// Запрос на добавление массива медкарт в UMKB Core
        /// </summary>
        /// <param name="args">Объект запроса</param>
        /// <returns></returns>
        public static ResponseСrObj GetToUMKBDev(ReqEMCDocument args)
        {
            // GetToUMKB step for step, except that it posts to EMCConsts.AddDocUMKBDev.
            if (args == null)
            {
                ResponseСrObj ResponseArgsError = new()
                {
                    alerts = new()
                    {
                        message = "ARGS MUST BE NOT NULL",
                        code = "0"
                    }
                };
                return ResponseArgsError;
            }

            string jsonString = JsonConvert.SerializeObject(args);
            Utils.Result Response = Utils.Post(EMCConsts.AddDocUMKBDev, jsonString, "application/json", 1200000);

            if (Response.Exception != null)
            {
                ResponseСrObj ResponseException = new()
                {
                    alerts = new()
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
                    // As in GetToUMKB, a null parse result is passed through unchanged.
                    ResponseСrObj? JsonResponse = JsonConvert.DeserializeObject<ResponseСrObj>(Response.Answer);
                    return JsonResponse;
                }
                catch (Exception exception)
                {
                    ResponseСrObj ResponseException = new()
                    {
                        alerts = new()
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
