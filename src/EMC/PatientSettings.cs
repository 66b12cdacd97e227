/*
 * Supplies Mongo settings for patient documents: both database and collection are named Patients,
 * and the connection string comes from the environment.
 */
using ECPLib.Common.Patient.Models;
using ValteVik.EMC.Interfaces;
using System;

namespace ValteVik.EMC
{
    public class PatientSettings : IMongoSettings<Patient>
    {
        public string ConnectionString { get => connectionString; }
        /// <summary>
        /// Read from the ConnectionString variable at construction; null when the variable is
        /// unset.
        /// </summary>
        readonly private string connectionString = Environment.GetEnvironmentVariable("ConnectionString");
        public string DataBase { get => "Patients"; }
        public string Collection { get => "Patients"; }
    }
}
