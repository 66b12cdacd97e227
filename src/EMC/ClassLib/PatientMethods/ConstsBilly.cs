/*
 * Static strings shared by callers: one internal key, plus production and development endpoints
 * for looking up users by email.
 */
using MongoDB.Bson;

namespace ValteVik.EMC.ClassLib.PatientMethods
{
    public static class ConstsBilly
    {
        /// <summary>
        /// Internal, so only code in this assembly can read it.
        /// </summary>
        internal static string KeyCM = "<KEY_CM_PLACEHOLDER>";
        public static string getUserInfoByEmail = "https://cs.example/api/user/getUserInfoByEmail";
        public static string getUserInfoByEmailDev = "https://csdev.example/api/user/getUserInfoByEmail";
    }
}
