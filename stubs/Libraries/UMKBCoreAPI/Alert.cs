// Stand-in for the maker's UMKBCoreAPI alert: the state of an answer, as ValteVik reads and sets it.
namespace UMKBCoreAPI.Models.Api.Responses
{
    public class Alert
    {
        public string Code { get; set; }
        public string Level { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public bool Sticky { get; set; }

        public void Ok() => Set("200", "success", null, false);
        public void BadRequest(string message, bool sticky) => Set("400", "error", message, sticky);
        public void InternalError(string message, bool sticky) => Set("500", "error", message, sticky);

        private void Set(string code, string level, string message, bool sticky)
        {
            Code = code;
            Level = level;
            Message = message;
            Sticky = sticky;
        }
    }
}
