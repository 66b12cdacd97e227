// Stand-in for the maker's UMKBNeedStuff: its alert, the user-info answer and the request permit.
namespace UMKBNeedStuff
{
    public class Alert
    {
        public string code { get; set; }
        public string level { get; set; }
        public string message { get; set; }

        public static explicit operator Alert(UMKBRequests.Models.API.Semantic.Alert a) =>
            a == null ? null : new Alert { code = a.code.ToString(), level = a.level, message = a.message };

        public static implicit operator UMKBCoreAPI.Models.Api.Responses.Alert(Alert a) =>
            a == null ? null : new UMKBCoreAPI.Models.Api.Responses.Alert { Code = a.code, Level = a.level, Message = a.message };
    }

    public class AlertUserInfo
    {
        public Alert alert { get; set; }
        public DataContainer.UserInfo userInfo { get; set; }
    }
}

namespace UMKBNeedStuff.DataContainer
{
    public class UserInfo
    {
        public uint user_id { get; set; }
    }
}

namespace UMKBNeedStuff.DataContainer.Billing
{
    public class Permit
    {
    }
}
