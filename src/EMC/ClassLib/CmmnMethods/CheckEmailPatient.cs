/*
 * Looks up a user id for an email address by posting a JSON key/email pair to a remote user-info
 * service. CheckEmailByUser builds the request and hands it to Get. Get picks the production or
 * dev URL from ConstsBilly and turns transport or parse failures into an alert object instead of
 * throwing.
 */
using Newtonsoft.Json;
using System;
using UMKBBilling;
using UMKBBilling.Utils;

namespace ValteVik.EMC.ClassLib.CmmnMethods
{
    public static class CheckEmailPatient
    {
        public static uint CheckEmailByUser(string Email, string Key)
        {            		
            KeyEmailParameter mdl = new KeyEmailParameter();
            mdl.email = Email.ToLower();
            mdl.key = Key;
            UMKBNeedStuff.AlertUserInfo answer = Get(mdl);
            // A failure yields an alert-only object with no userInfo, so both checks are needed;
            // either miss returns 0, which callers cannot tell apart from an unknown address.
            if (answer != null && answer.userInfo != null)
                return answer.userInfo.user_id;
            return 0;
        }

        /// <summary>
        /// Checks the address with the service's own key.
        /// </summary>
        public static uint CheckEmailByUser(string Email)
        {
			return CheckEmailByUser(Email, ConstsBilly.KeyCM);
		}

        public static UMKBNeedStuff.AlertUserInfo Get(KeyEmailParameter args, bool dev = false)
        {
            string url = dev ? ConstsBilly.getUserInfoByEmailDev : ConstsBilly.getUserInfoByEmail;

            if (args == null)
            {
                // A null args returns an alert with code 0 without any network call, unlike the
                // code 500 used below.
                return new UMKBNeedStuff.AlertUserInfo
                {
                    alert = (UMKBNeedStuff.Alert)new UMKBRequests.Models.API.Semantic.Alert
                    {
                        message = "ARGS MUST BE NOT NULL",
                        code = 0
                    }
                };
            }

            WebUtils.Result answer = WebUtils.Post(url, JsonConvert.SerializeObject(args), "application/json");
            if (answer.Exception != null)
            {
                return new UMKBNeedStuff.AlertUserInfo
                {
                    alert = (UMKBNeedStuff.Alert)new UMKBRequests.Models.API.Semantic.Alert
                    {
                        message = answer.Exception.Message,
                        code = 500
                    }
                };
            }

            try
            {
                // A body that does not parse as AlertUserInfo falls into the catch and becomes a
                // code 500 alert with the parser's message.
                return JsonConvert.DeserializeObject<UMKBNeedStuff.AlertUserInfo>(answer.Answer);
            }
            catch (Exception ex)
            {
                return new UMKBNeedStuff.AlertUserInfo
                {
                    alert = (UMKBNeedStuff.Alert)new UMKBRequests.Models.API.Semantic.Alert
                    {
                        message = ex.Message,
                        code = 500
                    }
                };
            }
        }
    }
}
