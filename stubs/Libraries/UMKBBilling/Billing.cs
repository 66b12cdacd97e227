// Stand-in for the maker's UMKBBilling: the user-info request by e-mail and its HTTP POST.
using System;
using System.Net.Http;
using System.Text;

namespace UMKBBilling
{
    public class KeyEmailParameter
    {
        public string key { get; set; }
        public string email { get; set; }
    }
}

namespace UMKBBilling.Utils
{
    public static class WebUtils
    {
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// The answer's body, or the exception that stopped the call.
        /// </summary>
        public class Result
        {
            public Exception Exception { get; set; }
            public string Answer { get; set; }
        }

        /// <summary>
        /// Posts body to url; a status other than success comes back as the exception.
        /// </summary>
        public static Result Post(string url, string body, string contentType)
        {
            try
            {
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
}
