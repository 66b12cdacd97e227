/*
 * Lazily opens one MongoDB client and database and makes sure the collection for the current month
 * exists, with its indexes, before handing the database out. DB does the one-time setup: it
 * registers the CheckLog class map, caches the server's collection names, creates the month's
 * collection and builds its indexes. A single ReaderWriterLockSlim guards the name cache and the
 * setup. Errors are not thrown; DB returns null and the exception is kept for Exception to report.
 */
using ECPLib.Common.Patient.Models;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using ValteVik.EMC.ECP.ECPConstants;

namespace ValteVik.EMC.ECP.Methods
{
    public static class MongoBase
    {
        /// <summary>
        /// Holds the last exception caught by the DB getter. It is overwritten on each failure and
        /// not cleared, so after a later success it still shows the old error.
        /// </summary>
        private static Exception exception = null;

        /// <summary>
        /// The Guid serializer with legacy C# byte order is registered unless another one already is,
        /// before the driver reads or writes anything.
        /// </summary>
        static MongoBase()
        {
            try { MongoDB.Bson.Serialization.BsonSerializer.RegisterSerializer(new MongoDB.Bson.Serialization.Serializers.GuidSerializer(MongoDB.Bson.GuidRepresentation.CSharpLegacy)); } catch { }
        }
        public static Exception Exception => exception;
        /// <summary>
        /// Reading DB runs the whole lazy setup early: client, class map, collection list and the
        /// current month's collection. A failure lands in Exception rather than being thrown.
        /// </summary>
        public static void Initialization()
        {
            _ = DB;
        }

        private static MongoClient _client;
        /// <summary>
        /// Returns the cached client, creating it from the connection string constant on the first
        /// call. It takes no lock itself; its only caller here runs inside the write lock in DB.
        /// </summary>
        private static MongoClient Get()
        {
            if (_client != null)
                return _client;
            var settings = MongoClientSettings.FromConnectionString(DBConst.Protocols_Connect);
            _client = new MongoClient(settings);
            return _client;
        }
        private static IMongoDatabase _db;

        /// <summary>
        /// Names of collections known to exist. The server's list fills it once, and it grows as
        /// monthly collections are created. Read and write it only under locker.
        /// </summary>
        private static HashSet<string> collectionNames = new HashSet<string>();
        public static System.Threading.ReaderWriterLockSlim locker = new System.Threading.ReaderWriterLockSlim();

        /// <summary>
        /// Four-digit year, underscore, two-digit month of the local clock. The clock is read on
        /// every access, so the name changes at a month boundary and the next DB call creates the
        /// new collection.
        /// </summary>
        public static string CurrentCollectionName => DateTime.Now.ToString("yyyy_MM");

        public static IMongoCollection<CheckLog> CurrentCollection => DB?.GetCollection<CheckLog>(CurrentCollectionName);
        public static IMongoDatabase DB
        {
            get
            {
                try
                {
                    // Captured once so that the cache check and the creation below use the same
                    // month, even if the call spans a month boundary.
                    var current = CurrentCollectionName;
                    // The server's collection list is fetched only on first use, under the write
                    // lock; after that only the cached set is updated. _db is set once the list is
                    // loaded, so a failed setup runs again on the next call.
                    if (_db == null)
                    {
                        locker.EnterWriteLock();
                        try
                        {
                            // Checked again inside the lock, because another thread may have
                            // finished setup while this one waited.
                            if (_db == null)
                            {
                                var db = Get().GetDatabase(DBConst.Protocols_DataBase);

                                // IgnoreExtraElements lets stored documents with fields CheckLog
                                // lacks still deserialize instead of throwing.
                                if (!MongoDB.Bson.Serialization.BsonClassMap.IsClassMapRegistered(typeof(CheckLog)))
                                {
                                    MongoDB.Bson.Serialization.BsonClassMap.RegisterClassMap<CheckLog>((cm) =>
                                    {
                                        cm.AutoMap();
                                        cm.SetIgnoreExtraElements(true);
                                    });
                                }
                                collectionNames.UnionWith(db.ListCollectionNames().ToList());
                                _db = db;
                            }
                        }
                        finally { locker.ExitWriteLock(); }
                    }
                    locker.EnterReadLock();
                    var contains = collectionNames.Contains(current);
                    locker.ExitReadLock();

                    // For a month not seen yet, create the collection and cache its name under the
                    // write lock, then its indexes, so this runs once per month per process.
                    if (!contains)
                    {
                        locker.EnterWriteLock();
                        try
                        {
                            // Rechecked under the write lock, because another thread may have
                            // created the collection between releasing the read lock and taking
                            // the write lock.
                            if (!collectionNames.Contains(current))
                            {
                                _db.CreateCollection(current);
                                collectionNames.Add(current);
                                var list = new List<CreateIndexModel<CheckLog>>();
                                // Hashed indexes on misid, userid and patientid serve equality
                                // lookups. The ascending index on date serves range queries and
                                // sorting. None of them is unique.
                                list.Add(new CreateIndexModel<CheckLog>(Builders<CheckLog>.IndexKeys.Hashed(proto => proto.misid), new CreateIndexOptions { Unique = false }));
                                list.Add(new CreateIndexModel<CheckLog>(Builders<CheckLog>.IndexKeys.Hashed(proto => proto.userid), new CreateIndexOptions { Unique = false }));
                                list.Add(new CreateIndexModel<CheckLog>(Builders<CheckLog>.IndexKeys.Hashed(proto => proto.patientid), new CreateIndexOptions { Unique = false }));
                                list.Add(new CreateIndexModel<CheckLog>(Builders<CheckLog>.IndexKeys.Ascending(proto => proto.date), new CreateIndexOptions { Unique = false }));
                                _db.GetCollection<CheckLog>(current).Indexes.CreateMany(list);
                            }
                        }
                        finally { locker.ExitWriteLock(); }
                    }
                    return _db;
                }
                catch (Exception ex)
                {
                    // Any failure, such as a network error or a failed create, is stored and
                    // reported as null. Callers must handle a null database.
                    exception = ex;
                    return null;
                }
            }
        }
    }
}
