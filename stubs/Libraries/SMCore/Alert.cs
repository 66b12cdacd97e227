// Stand-in for the maker's SMCore alert: the semantic alert with a cast from the core API's alert.
namespace SMCore.Global.Models
{
    public class Alert : UMKBRequests.Models.API.Semantic.Alert
    {
        public static explicit operator Alert(UMKBCoreAPI.Models.Api.Responses.Alert a) =>
            a == null ? null : new Alert { code = int.TryParse(a.Code, out var c) ? c : 0, level = a.Level, title = a.Title, message = a.Message, sticky = a.Sticky };
    }
}
