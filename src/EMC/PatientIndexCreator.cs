/*
 * Each call builds a fresh list of seven ascending single-field index definitions for patient
 * documents. Nothing touches the database here; the list only takes effect once a caller passes it
 * to a Mongo index manager.
 */
using ECPLib.Common.Patient.Models;
using ValteVik.EMC.Interfaces;
using MongoDB.Driver;
using System.Collections.Generic;

namespace ValteVik.EMC
{
    public class PatientIndexCreator : IIndexCreator<Patient> 
    {
        public List<CreateIndexModel<Patient>> Create()
        {
            List<CreateIndexModel<Patient>> indexModels = new List<CreateIndexModel<Patient>>();
            // No options are given, so each index is non-unique and gets the driver's default
            // name, id included; duplicate ids are therefore not rejected by this index.
            indexModels.Add(new CreateIndexModel<Patient>(Builders<Patient>.IndexKeys.Ascending(pat => pat.id)));
            indexModels.Add(new CreateIndexModel<Patient>(Builders<Patient>.IndexKeys.Ascending(pat => pat.fio)));
            indexModels.Add(new CreateIndexModel<Patient>(Builders<Patient>.IndexKeys.Ascending(pat => pat.email)));
            indexModels.Add(new CreateIndexModel<Patient>(Builders<Patient>.IndexKeys.Ascending(pat => pat.snils)));
            indexModels.Add(new CreateIndexModel<Patient>(Builders<Patient>.IndexKeys.Ascending(pat => pat.phone)));
            indexModels.Add(new CreateIndexModel<Patient>(Builders<Patient>.IndexKeys.Ascending(pat => pat.passport)));
            indexModels.Add(new CreateIndexModel<Patient>(Builders<Patient>.IndexKeys.Ascending(pat => pat.birthdate)));
            return indexModels;
        }
    }
}
