namespace ValteVik.EMC.ECP.ECPConstants
{
    /// <summary>
    /// Connection settings of the ECP stores: patients and check logs in MongoDB, mutations in
    /// PostgreSQL. They point at this machine; a caller may repoint them before first use.
    /// </summary>
    public static class DBConst
    {
        public static string Patients_Connect = "mongodb://localhost:27017";
        public static string Patients_DataBase = "ECP";
        public static string Patients_Collection = "Patients";

        public static string Protocols_Connect = "mongodb://localhost:27017";
        public static string Protocols_DataBase = "ECP_Protocols";

        public static string PosgreAddress = "localhost";
        public static long PosgrePort = 5432;
        public static string PosgreBase = "valtevik";
        public static string PosgreUser = "valtevik";
        public static string PosgrePass = "valtevik";
    }

    /// <summary>
    /// Keys of the knowledge-base requests.
    /// </summary>
    public static class Keys
    {
        public static string Graph = "graph";
        public static string TableData = "tabledata";
    }
}
