/*
 * Looks up patients in UMKB Core with a ReqPatientM and returns a RespPatM. Get posts to
 * EMCConsts.GetPat and GetDev to EMCConsts.GetPatDev, and the two are otherwise identical. Each
 * rejects a null request with code "0", serializes it to JSON and posts it. A transport exception
 * or an unparsable answer is folded into the response's alert with code "500". Nothing is shared
 * between calls.
 */
using System;
using ValteVik.EMC.ECP.Req;
using ValteVik.EMC.ECP.Res;
using Newtonsoft.Json;
using UMKBRequests;

#nullable enable
namespace ValteVik.EMC.ToControllers
{
    /// <summary>
    /// Класс для обработки пациентов из UMKB Core
    /// </summary>
    public static class GetPatient
    {
        /// <summary>
        /// Запрос на получение списка пациентов из UMKB Core
        /// </summary>
        /// <param name="args">Объект запроса</param>
        /// <returns></returns>
        public static RespPatM Get(ReqPatientM args)
        {
            // The request is checked before serialization, so a null never produces a network
            // call. The caller can tell this case by code "0".
            if (args == null)
            {
                RespPatM ResponseArgsError = new()
                {
                    alert = new()
                    {
                        message = "ARGS MUST BE NOT NULL",
                        code = "0"
                    }
                };
                return ResponseArgsError;
            }

            // Only what Newtonsoft writes from ReqPatientM is sent. Nothing is added or validated
            // here.
            string jsonString = JsonConvert.SerializeObject(args);
            Utils.Result Response = Utils.Post(EMCConsts.GetPat, jsonString, "application/json", 1200000);

            // A failed post is reported through Response.Exception rather than thrown, so this
            // branch is the only place it turns into an alert.
            if (Response.Exception != null)
            {
                RespPatM ResponseException = new()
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
                    // With #nullable enable, RespPatM? records that the parser may yield null.
                    // That null is still returned without a replacement alert.
                    RespPatM? JsonResponse = JsonConvert.DeserializeObject<RespPatM>(Response.Answer);
                    return JsonResponse;
                }
                catch (Exception exception)
                {
                    // Parse failures keep the exception text as the message under code "500",
                    // matching the transport case.
                    RespPatM ResponseException = new()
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
        /// Запрос на получение списка пациентов из UMKB Core
        /// </summary>
        /// <param name="args">Объект запроса</param>
        /// <returns></returns>
        public static RespPatM GetDev(ReqPatientM args)
        {
            // The same sequence as Get. Only the endpoint constant differs.
            if (args == null)
            {
                RespPatM ResponseArgsError = new()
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
            // GetPatDev is the single difference from Get.
            Utils.Result Response = Utils.Post(EMCConsts.GetPatDev, jsonString, "application/json", 1200000);

            if (Response.Exception != null)
            {
                RespPatM ResponseException = new()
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
                    // The Dev reply is parsed into the same RespPatM type as the main endpoint's.
                    RespPatM? JsonResponse = JsonConvert.DeserializeObject<RespPatM>(Response.Answer);
                    return JsonResponse;
                }
                catch (Exception exception)
                {
                    RespPatM ResponseException = new()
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
