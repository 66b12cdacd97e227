using System;
using System.Net.Http;
using System.Text;

namespace ValteVik.EMC.ECP.Req
{
    /// <summary>
    /// HTTP calls of the EMC service clients.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// The answer's body, or the exception that stopped the call.
        /// </summary>
        public class Result
        {
            public Exception Exception { get; set; }
            public string Answer { get; set; }
        }

        /// <summary>
        /// Posts body to url and waits at most timeout milliseconds; a status other than success
        /// comes back as the exception.
        /// </summary>
        public static Result Post(string url, string body, string contentType, int timeout)
        {
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeout) })
                using (var response = client.PostAsync(url, new StringContent(body, Encoding.UTF8, contentType)).GetAwaiter().GetResult())
                {
                    response.EnsureSuccessStatusCode();
                    return new Result { Answer = response.Content.ReadAsStringAsync().GetAwaiter().GetResult() };
                }
            }
            catch (Exception ex)
            {
                return new Result { Exception = ex };
            }
        }
    }

    /// <summary>
    /// Request of the patient search: the known fields of the patient sought.
    /// </summary>
    public class ReqPatientM
    {
        public ECPLib.Common.Patient.Models.Patient currentPat { get; set; }
    }
}

namespace ValteVik.EMC.ECP.Res
{
    /// <summary>
    /// Answer of the patient search: the alert and the patients found.
    /// </summary>
    public class RespPatM
    {
        public UMKBRequests.Alert alert { get; set; }
        public System.Collections.Generic.List<ECPLib.Common.Patient.Models.Patient> patients { get; set; }
    }
}
