using System.Net;
using System.Net.Sockets;
using UMKBCoreAPI.Api;
using ValteVik.EMC;
using ValteVik.EMC.ECP.ECPConstants;
using ValteVik.Stubs.Servers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValteVik.Tests
{
    /// <summary>
    /// The hosts every test runs against, started once in the test process: the MongoDB and EMC
    /// service stand-ins on free ports of 127.0.0.1, the knowledge-base stand-in in the process,
    /// and PostgreSQL as .ci/run starts it. The library is initialised as its callers do.
    /// </summary>
    public static class Hosts
    {
        public static readonly MongoStandIn Mongo = MongoStandIn.Start(0);
        public static readonly EmcServiceStandIn Emc;
        public static readonly UmkbApiWeb Kb = new UmkbApiWeb("http://localhost/");

        static Hosts()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Emc = EmcServiceStandIn.Start(port);
            EMCConsts.Host = $"http://localhost:{port}/";
            EMCConsts.HostDev = $"http://localhost:{port}/dev/";
            ValteVik.EMC.ClassLib.CmmnMethods.ConstsBilly.getUserInfoByEmail = $"http://localhost:{port}/api/user/getUserInfoByEmail";
            ValteVik.EMC.ClassLib.CmmnMethods.ConstsBilly.getUserInfoByEmailDev = $"http://localhost:{port}/dev/api/user/getUserInfoByEmail";
            DBConst.Patients_Connect = Mongo.ConnectionString;
            DBConst.Protocols_Connect = Mongo.ConnectionString;
            EMC_instanse.InitBox(Mongo.ConnectionString, Kb);
            EMC_instanse.Intit();
        }

        /// <summary>
        /// Touching this runs the start-up above once.
        /// </summary>
        public static void Up() { }
    }
}
