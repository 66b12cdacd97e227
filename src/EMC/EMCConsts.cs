/*
 * Builds each EMC service endpoint by appending a fixed path to Host or HostDev. Every address
 * property is recomputed on each read, so repointing Host or HostDev changes every address derived
 * from it at once.
 */
namespace ValteVik.EMC
{
    /// <summary>
    /// Addresses of the EMC service and of its development twin. They point at this machine; a
    /// caller may repoint Host and HostDev.
    /// </summary>
    public static class EMCConsts
    {
        public static string Host = "http://localhost:5080/";
        public static string HostDev = "http://localhost:5080/dev/";

        /// <summary>
        /// Each Dev property has the same path as its pair and differs only in reading HostDev
        /// instead of Host.
        /// </summary>
        public static string AddPat => Host + "emc/patients/add";
        public static string AddPatDev => HostDev + "emc/patients/add";
        public static string GetPat => Host + "emc/patients/get";
        public static string GetPatDev => HostDev + "emc/patients/get";
        public static string AddDocCmmnM => Host + "emc/docs/add";
        public static string AddDocCmmnMDev => HostDev + "emc/docs/add";
        public static string AddDocUMKB => Host + "emc/docs/addumkb";
        public static string AddDocUMKBDev => HostDev + "emc/docs/addumkb";
        public static string GetDocCmmnM => Host + "emc/docs/get";
        public static string GetDocCmmnMDev => HostDev + "emc/docs/get";
        public static string GetDocCmmnMF => Host + "emc/docs/getbyfield";
        public static string GetDocCmmnMFDev => HostDev + "emc/docs/getbyfield";
        public static string GetDocCmmnMFT => Host + "emc/docs/getbydatespan";
        public static string GetDocCmmnMFTDev => HostDev + "emc/docs/getbydatespan";
        public static string GetAllByUser => Host + "emc/user/objects";
        public static string GetAllByUserDev => HostDev + "emc/user/objects";
    }
}
