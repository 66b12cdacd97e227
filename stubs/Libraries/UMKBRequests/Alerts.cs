// Stand-in for the maker's UMKBRequests alerts (text and numeric code) and the casts between them.
namespace UMKBRequests
{
    public class Alert
    {
        public string code { get; set; }
        public string level { get; set; }
        public string title { get; set; }
        public string message { get; set; }
        public bool sticky { get; set; }

        public void Ok()
        {
            code = "200";
            level = "success";
        }

        public static explicit operator Alert(Models.API.Semantic.Alert a) =>
            a == null ? null : new Alert { code = a.code.ToString(), level = a.level, title = a.title, message = a.message, sticky = a.sticky };
    }
}

namespace UMKBRequests.Models.API.Semantic
{
    public class Alert
    {
        public int code { get; set; }
        public string level { get; set; }
        public string title { get; set; }
        public string message { get; set; }
        public bool sticky { get; set; }

        public void Ok() => Set(200, "success", null, false);
        public void BadRequest(string message, bool sticky) => Set(400, "error", message, sticky);

        private void Set(int code, string level, string message, bool sticky)
        {
            this.code = code;
            this.level = level;
            this.message = message;
            this.sticky = sticky;
        }
    }
}
