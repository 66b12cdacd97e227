using System.Linq;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using ValteVik.EMC.ECP.ECPConstants;
using ValteVik.EMC.ECP.Models;
using ECPLib.Common.Patient.Models;

namespace Common.Methods
{
    public static partial class Patients
    {
        /// <summary>
        /// Инициализация коллекции патиента. вспомогательная функция. После изменения моделей, нужно заново создавать коллекцию
        /// </summary>
        public static class MongoBase
        {
            /// <summary>
            /// Переменная клиента mongo
            /// </summary>
            private static MongoClient _client;

            /// <summary>
            /// Функция инициализации коллекции!
            /// </summary>
            public static void Initialization()
            {
                // Reading DB forces the connection, class-map registration and collection or index
                // creation once at start-up.
                _ = DB;
            }

            /// <summary>
            /// Функция чтения клиента БД
            /// </summary>
            /// <returns>Данные подключения</returns>
            private static MongoClient Get()
            {
                // Lazy initialisation without its own lock; DB calls it under its lock.
                if (_client != null)
                    return _client;
                _client = new MongoClient(DBConst.Patients_Connect);
                return _client;
            }

            /// <summary>
            /// Переменная подключения и валидации коллекции.
            /// </summary>
            private static volatile IMongoDatabase _db = null;
            /// <summary>
            /// Блокировка первой инициализации DB.
            /// </summary>
            private static readonly object _dbLock = new object();
            /// <summary>
            /// Свойство подключения и валидации коллекции.
            /// </summary>
            public static IMongoDatabase DB
            {
                get
                {
                    if (_db == null)
                    lock (_dbLock)
                    if (_db == null)
                    {
                        // _db is set only after the class map and indexes exist, so no reader
                        // sees it half set up and a failed setup runs again on the next read.
                        var db = Get().GetDatabase(DBConst.Patients_DataBase);
                        //Метод регистрации карт класса. 
                        if (!BsonClassMap.IsClassMapRegistered(typeof(Patient)))
                        {
                            BsonClassMap.RegisterClassMap<Patient>(cm =>
                            {
                                cm.AutoMap();
                                cm.SetIgnoreExtraElements(true);
                            });
                        }

                        //Если коллекция не была создана, выставляем индексы и создаем коллекцию
                        if (!db.ListCollections().ToList().Any(x => x.GetElement("name").Value.ToString() == DBConst.Patients_Collection))
                        {
                            db.CreateCollection(DBConst.Patients_Collection);
                            db.GetCollection<Patient>(DBConst.Patients_Collection).Indexes.CreateMany(
                                    new[]
                                    {
                                        new CreateIndexModel<Patient>(Builders<Patient>.IndexKeys.Hashed(proto => proto.miscode), new CreateIndexOptions {Unique = false}),
                                        new CreateIndexModel<Patient>(Builders<Patient>.IndexKeys.Hashed(proto => proto.misid), new CreateIndexOptions {Unique = false}),
                                        new CreateIndexModel<Patient>(Builders<Patient>.IndexKeys.Hashed(proto => proto.email), new CreateIndexOptions {Unique = false}),
                                        // A collection takes one text index, so fio and name share it.
                                        new CreateIndexModel<Patient>(Builders<Patient>.IndexKeys.Text(proto => proto.fio).Text(proto => proto.name), new CreateIndexOptions {Unique = false})
                                    });
                        }
                        _db = db;
                    }
                    return _db;
                }
            }
        }
    }
}
