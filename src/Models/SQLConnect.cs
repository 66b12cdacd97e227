/*
 * Plain holder for SQL server address, port, credentials and database name, without defaults.
 */
using Newtonsoft.Json;

namespace ValteVik.Models
{
    public class SQLConnect
    {
        public string Address { get; set; }
        public long Port { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public string Base { get; set; }
    }
}
