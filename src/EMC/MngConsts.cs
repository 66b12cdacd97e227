/*
 * Gathers MongoDB connection settings as shared static MngCnstUnit objects, each naming a
 * connection string, database, collection, stored type name and fields to index. The static
 * constructor registers a Guid serializer before any of these members is first read. The test
 * units point at localhost, while Proto, Patient and Ecppat use a remote server. SWICHLOCALMONGO
 * redirects only Proto and Patient, overwriting their connection strings in place, so every caller
 * holding those instances sees the change.
 */
using ECPLib.Common.Patient.Models;
using ValteVik.EMC.Requests;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using System;
using System.Collections.Generic;

namespace ValteVik.EMC
{
    public static class MngConsts
    {
        public static List<UInt16> FTLibs = new List<UInt16>() { 34 };

        static MngConsts()
        {
            // Guids are stored in the JavaLegacy binary layout; the empty catch swallows the
            // exception the driver throws when a Guid serializer is already registered, so this
            // class still initializes if another one was registered first.
            try { BsonSerializer.RegisterSerializer(new GuidSerializer(MongoDB.Bson.GuidRepresentation.JavaLegacy)); } catch { }
        }

        /// <summary>
        /// Passing null as the type leaves ptype null, and the index list is empty rather than
        /// null.
        /// </summary>
        public static MngCnstUnit TST_Prefs = new MngCnstUnit("mongodb://localhost:27017", "EMC", "EMCTabs", null, new List<string>());
        public static MngCnstUnit TST = new MngCnstUnit(mConnect: "mongodb://localhost:27017",
                                                          mDB: "EMC_Tst",
                                                          mCoollection: "TstDocs",
                                                          mType: typeof(EMCProtoM),
                                                          mIndexList: new List<string> { "ida", "idb", "values.idb" });

        public static MngCnstUnit TST_Proto = new MngCnstUnit(
                                                          mConnect: "mongodb://<user>:<password>@203.0.113.10:27017/",
                                                          mDB: "EMC_Protocols",
                                                          mCoollection: "xxx_TST_Proto_xxx",
                                                          mType: typeof(EMCProtoM),
                                                          mIndexList: new List<string> { "patient", "id", "time", "author", "lpu", "status" }
                                                          );
        /// <summary>
        /// Proto shares its database and collection names with TST_Proto and differs only in its
        /// connection string.
        /// </summary>
        public static MngCnstUnit Proto = new MngCnstUnit(mConnect: "mongodb://<user>:<password>@mongodb.example:27027/admin?authSource=admin&readPreference=primary&appname=MongoDB%20Compass&ssl=false",
                                                          mDB: "EMC_Protocols",
                                                          mCoollection: "xxx_TST_Proto_xxx",
                                                          mType: typeof(EMCProtoM),
                                                          mIndexList: new List<string> { "patient", "id", "time", "author", "lpu", "status" }
                                                          );

        /// <summary>
        /// ptype here becomes the short name "Patient", without its namespace, because the
        /// constructor stores Type.Name.
        /// </summary>
        public static MngCnstUnit Patient = new MngCnstUnit(mConnect: "mongodb://<user>:<password>@mongodb.example:27027/admin?authSource=admin&readPreference=primary&appname=MongoDB%20Compass&ssl=false",
                                                          mDB: "EMC_Patients",
                                                          mCoollection: "xxx_Patients_xxx",
                                                          mType: typeof(ECPLib.Common.Patient.Models.Patient),
                                                          mIndexList: new List<string> { "id", "fio", "email", "snils", "phone" }
                                                          );

        public static MngCnstUnit PatientTST = new MngCnstUnit(mConnect: "mongodb://localhost:27017",
                                                          mDB: "EMC_Patients",
                                                          mCoollection: "xxx_TST_Patients_xxx",
                                                          mType: typeof(ECPLib.Common.Patient.Models.Patient),
                                                          mIndexList: new List<string> { "id", "fio", "email", "snils", "phone" }
                                                          );

        public static MngCnstUnit Ecppat = new MngCnstUnit(
                                                          mConnect: "mongodb://<user>:<password>@mongodb.example:27027/admin?authSource=admin&readPreference=primary&appname=MongoDB%20Compass&ssl=false",
                                                          mDB: "ECP",
                                                          mCoollection: "Patients",
                                                          mType: typeof(ECPLib.Common.Patient.Models.Patient),
                                                          mIndexList: new List<string> { }
                                                          );

        /// <summary>
        /// Mutates the shared instances, so the new string stays for the rest of the process; their
        /// database and collection and all other units are left unchanged.
        /// </summary>
        public static void SWICHLOCALMONGO(string connect)
        {
            Proto.Connect = connect;
            Patient.Connect = connect;
        }
    }

    public class MngCnstUnit
    {
        public string Connect { get; set; }
        public string DataBase { get; private set; }
        /// <summary>
        /// Collection can be reassigned from inside this assembly, whereas DataBase is fixed after
        /// construction.
        /// </summary>
        public string Collection { get; internal set; }
        /// <summary>
        /// Set only by the five-argument constructor from Type.Name; null otherwise.
        /// </summary>
        public string ptype { get; private set; }
        public List<string> IndexList { get; private set; }
        public MngCnstUnit() { }
        /// <summary>
        /// Leaves ptype and IndexList null, so code reading them must handle null.
        /// </summary>
        public MngCnstUnit(string mConnect, string mDB, string mCoollection)
        {
            Connect = mConnect;
            DataBase = mDB;
            Collection = mCoollection;
        }
        public MngCnstUnit(string mConnect, string mDB, string mCoollection, Type mType, List<string> mIndexList)
        {
            Connect = mConnect;
            DataBase = mDB;
            Collection = mCoollection;
            ptype = mType?.Name;
            IndexList = mIndexList;
        }
    }


    class Tst
    { 

    }
}
