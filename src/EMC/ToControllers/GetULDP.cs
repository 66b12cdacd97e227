/*
 * Asks UMKB Core for a user's documents, libraries and their structure, described by a
 * ListRequest. Get posts to EMCConsts.GetAllByUser and GetDev to EMCConsts.GetAllByUserDev. The
 * answer is parsed into ResponseListULDP, which carries library names and a tree of ListULDP
 * entries. Failures are reported in the response's alerts property, not alert as in the other
 * controllers. A post exception or a parse error gives code "500", and no state is shared between
 * calls.
 */
using ValteVik.EMC.ECP.Req;
using ValteVik.EMC.Requests;
using ValteVik.EMC.Responses;
using Newtonsoft.Json;
using System;
using UMKBRequests;

#nullable enable
namespace ValteVik.EMC.ToControllers
{
	/// <summary>
	/// Класс для обработки пользовательских документов (ULDP) из UMKB Core
	/// </summary>
	public static class GetULDP
    {
        /// <summary>
        /// Запрос на получение пользовательских документов из UMKB Core
        /// </summary>
        /// <param name="args">Объект запроса</param>
        /// <returns></returns>
        public static ResponseListULDP Get(ListRequest args)
        {
            // A null request is reported with code "0" and the text "ARGS MUST BE NOT NULL", as
            // the other controllers do.
            if (args == null)
            {
                ResponseListULDP ResponseArgsError = new()
                {
                    alerts = new()
                    {
                        message = "ARGS MUST BE NOT NULL",
                        code = "0"
                    }
                };
                return ResponseArgsError;
            }

            // ListRequest defaults deep to 1 and permit to a new Permit. Both are therefore
            // written into the body even when the caller never set them.
            string jsonString = JsonConvert.SerializeObject(args);
            // GetAllByUser receives the serialized request with the same 1200000 argument that
            // every other call here uses.
            Utils.Result Response = Utils.Post(EMCConsts.GetAllByUser, jsonString, "application/json", 1200000);

            // A failed post is reported through Response.Exception and turned into an alert here.
            // Answer is then left unread.
            if (Response.Exception != null)
            {
                ResponseListULDP ResponseException = new()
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
                    // The ListULDP tree is rebuilt through its idlibs property to whatever depth
                    // the answer holds. A null from the parser is returned unchanged.
                    ResponseListULDP? JsonResponse = JsonConvert.DeserializeObject<ResponseListULDP>(Response.Answer);
                    return JsonResponse;
                }
                catch (Exception exception)
                {
                    // Parse errors use code "500", the same as transport errors, so only the
                    // message differs.
                    ResponseListULDP ResponseException = new()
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
		/// Запрос на получение пользовательских документов из UMKB Core
		/// </summary>
		/// <param name="args">Объект запроса</param>
		/// <returns></returns>
		public static ResponseListULDP GetDev(ListRequest args)
        {
            // Mirrors Get against EMCConsts.GetAllByUserDev, including the code "0" for a null
            // request.
            if (args == null)
            {
                ResponseListULDP ResponseArgsError = new()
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
            // GetAllByUserDev is the only difference from Get.
            Utils.Result Response = Utils.Post(EMCConsts.GetAllByUserDev, jsonString, "application/json", 1200000);

            if (Response.Exception != null)
            {
                ResponseListULDP ResponseException = new()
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
                    // The Dev answer is parsed into the same recursive ResponseListULDP shape as
                    // Get's.
                    ResponseListULDP? JsonResponse = JsonConvert.DeserializeObject<ResponseListULDP>(Response.Answer);
                    return JsonResponse;
                }
                catch (Exception exception)
                {
                    // As in Get, a malformed Dev answer becomes a "500" alert carrying the
                    // parser's message.
                    ResponseListULDP ResponseException = new()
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
