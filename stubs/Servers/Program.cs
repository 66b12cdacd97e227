// Starts the stand-ins of the hosts that can't be had here, on 127.0.0.1 only:
// the MongoDB stand-in (MongoStandIn) and the HTTP stand-ins of the EMC and user-info services
// (EmcServiceStandIn, port 5080, the EMCConsts addresses).
// Usage: dotnet run --project stubs/Servers
using System;
using System.Threading;

namespace ValteVik.Stubs.Servers
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var mongo = MongoStandIn.Start(27017);
            EmcServiceStandIn.Start(5080);
            Console.WriteLine($"stand-ins listening on 127.0.0.1 (mongo {mongo.Port}, EMC service 5080)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
