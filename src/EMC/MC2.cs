/*
 * Opens and caches the MongoDB collections of the EMC stores. InitPatient creates the patient
 * collection and its indexes on first use, and CheckPatColls calls InitPatient only when no
 * collection is cached yet. InitProtocol makes sure the collection for the current UTC month
 * exists, then maps every collection name in the protocol database to a handle. ProtoReader runs
 * one filter over all of those collections.
 */
using ECPLib.Common.Patient.Models;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using ValteVik.EMC.Requests;

namespace ValteVik.EMC
{
    /// <summary>
    /// The Mongo collections of the EMC stores: the patient collection of MngConsts.Patient and the
    /// monthly protocol collections of MngConsts.Proto, named by MakeNameYM.
    /// </summary>
    public class MC2
    {
        /// <summary>
        /// Both Init methods replace this client, so it holds the client of whichever Init method
        /// ran last.
        /// </summary>
        public MongoClient MC { get; private set; }
        public IMongoCollection<Patient> CurrentPatClctn { get; private set; }
        public string CurrentCollectionProto { get; private set; }
        public IMongoCollection<EMCProtoM> CurrentProtoClctn { get; private set; }
        public Dictionary<string, IMongoCollection<EMCProtoM>> DCurrentProtoClctns { get; private set; } = new Dictionary<string, IMongoCollection<EMCProtoM>>();

        public void InitPatient<T>()
        {
            MC = new MongoClient(MngConsts.Patient.Connect);
            var db = MC.GetDatabase(MngConsts.Patient.DataBase);
            // The collection and its indexes are created only when the name is absent, so an
            // existing collection keeps whatever indexes it already has.
            if (!db.ListCollectionNames().ToList().Contains(MngConsts.Patient.Collection))
            {
                db.CreateCollection(MngConsts.Patient.Collection);
                db.GetCollection<Patient>(MngConsts.Patient.Collection).Indexes.CreateMany(new PatientIndexCreator().Create());
            }
            CurrentPatClctn = db.GetCollection<Patient>(MngConsts.Patient.Collection);
        }

        public void InitProtocol<T>()
        {
            MC = new MongoClient(MngConsts.Proto.Connect);
            var db = MC.GetDatabase(MngConsts.Proto.DataBase);
            var current = MakeNameYM("");
            var names = db.ListCollectionNames().ToList();
            if (!names.Contains(current))
            {
                db.CreateCollection(current);
                db.GetCollection<EMCProtoM>(current).Indexes.CreateMany(new ProtocolIndexCreator().Create());
                // Adding the new name keeps the dictionary built below in step with the collection
                // just created, without listing the collections again.
                names.Add(current);
            }
            // The dictionary is rebuilt on every call and covers every collection in the database,
            // not only the monthly ones.
            DCurrentProtoClctns = names.ToDictionary(n => n, n => db.GetCollection<EMCProtoM>(n));
            CurrentCollectionProto = current;
            CurrentProtoClctn = DCurrentProtoClctns[current];
        }

        public IMongoCollection<Patient> CheckPatColls()
        {
            if (CurrentPatClctn == null)
                InitPatient<Patient>();
            return CurrentPatClctn;
        }

        public List<Patient> GetSomePatMonoTable(FilterDefinition<Patient> filter, MngCnstUnit unit)
        {
            return new MongoClient(unit.Connect).GetDatabase(unit.DataBase).GetCollection<Patient>(unit.Collection).Find(filter).ToList();
        }

        /// <summary>
        /// Uses UTC, so near a month boundary the current collection follows the UTC month, not
        /// local time.
        /// </summary>
        public string MakeNameYM(string prefix) => MakeNameYM(DateTime.UtcNow, prefix);

        /// <summary>
        /// The name is the prefix, the four-digit year, an underscore and the two-digit month; with
        /// InitProtocol's empty prefix, month 3 gives a name ending in "_03".
        /// </summary>
        public string MakeNameYM(DateTime time, string prefix) => prefix + time.ToString("yyyy_MM");
    }

    /// <summary>
    /// Reads protocols from every monthly collection of MngConsts.Proto.
    /// </summary>
    public static class ProtoReader
    {
        public static List<EMCProtoM> GetSomeDocTSTAP(FilterDefinition<EMCProtoM> filter)
        {
            var db = new MongoClient(MngConsts.Proto.Connect).GetDatabase(MngConsts.Proto.DataBase);
            var result = new List<EMCProtoM>();
            // Collections are queried one after another and their results appended in listing
            // order, with no sorting or removal of duplicates.
            foreach (var name in db.ListCollectionNames().ToList())
                result.AddRange(db.GetCollection<EMCProtoM>(name).Find(filter).ToList());
            return result;
        }
    }
}
