/*
 * Sets up static shared state for the EMC layer. The InitBox overloads choose the knowledge-base
 * API client, falling back to a web client when none is given, and pass the connection string to
 * MngConsts. Init also builds the names cache NC and registers the Patient and EMCProtoM types on
 * the shared MC2PP. NC stays null until Init runs.
 */
namespace ValteVik.EMC {
    using EMCNamesCache;
    using ECPLib.Common.Patient.Models;
    using ValteVik.EMC.Requests;
    using UMKBCoreAPI.Interfaces;
    using UMKBCoreAPI.Api;
    using EMCNamesCache.LifelimitedCache;
    using System;

    public static class EMC_instanse {
        public static NamesCache NC;

        /// <summary>
        /// Инициализация 
        /// </summary>
        /// <param name="MngConnStr">Строка подключения к Mongo Server</param>
        public static void InitBox(string MngConnStr) {
            MngConsts.SWICHLOCALMONGO(MngConnStr);
        }
        
        /// <summary>
        /// A two-argument call binds here rather than to the overload whose url parameter is
        /// optional.
        /// </summary>
        public static void InitBox(string MngConnStr, IUmkbApiInterface umkbApi) {
            if (umkbApi == null) {
                CoreApi.UmkbApi = new UmkbApiWeb("https://cs.knowledgebase.example/");
            } else {
                CoreApi.UmkbApi = umkbApi;
            }
            MngConsts.SWICHLOCALMONGO(MngConnStr);
        }

        public static void InitBox(string MngConnStr, IUmkbApiInterface umkbApi, string url = "https://cs.knowledgebase.example/") {
            if (umkbApi == null) {
                CoreApi.UmkbApi = new UmkbApiWeb(url);
            } else {
                CoreApi.UmkbApi = umkbApi;
            }
            MngConsts.SWICHLOCALMONGO(MngConnStr);
        }

        /// <summary>
        /// Registers the same types as Init but leaves NC unset.
        /// </summary>
        public static void Intit() {
            MC2PP.InitPatient<Patient>();
            MC2PP.InitProtocol<EMCProtoM>(); //init process protocols collection
        }

        public static void Init(string MngConnStr,string keynames="") {
            InitBox(MngConnStr);
            // Cached entries live for twenty minutes.
            var cacheSettings = new ChacheSettings { CheckingInterval = 5000, Lifetime = new TimeSpan(0, 20, 0) };
            var ehrCache = new LifetimeLimitedCache<UInt64>(cacheSettings);
            NC = new NamesCache(ehrCache, keynames);

            MC2PP.InitPatient<Patient>();
            MC2PP.InitProtocol<EMCProtoM>(); //init process protocols collection
        }

        /// <summary>
        /// The static initializer creates MC2PP before any method of this class runs.
        /// </summary>
        public static MC2 MC2PP = new MC2();
    }
}
