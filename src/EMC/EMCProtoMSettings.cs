/*
 * Supplies Mongo settings for protocol documents: both database and collection are named
 * Protocols, and the connection string comes from the environment.
 */
using ValteVik.EMC.Interfaces;
using ValteVik.EMC.Requests;
using System;

namespace ValteVik.EMC
{
    public class EMCProtoMSettings : IMongoSettings<EMCProtoM>
    {
        public string ConnectionString { get => connectionString; }
        /// <summary>
        /// Read from the ConnectionString variable at construction; null when the variable is
        /// unset.
        /// </summary>
        readonly private string connectionString = Environment.GetEnvironmentVariable("ConnectionString");
        public string DataBase { get => "Protocols"; }
        public string Collection { get => "Protocols"; }
    }
}
