// Example: the library against the stand-ins that `dotnet run --project stubs/Servers` starts
// (MongoDB on 127.0.0.1:27017, the EMC service on localhost:5080).
using System;
using System.Collections.Generic;
using ECPLib.Common.Patient.Models;
using ValteVik.EMC;
using ValteVik.EMC.ECP;
using ValteVik.EMC.Requests;
using ValteVik.EMC.ToControllers;

namespace ValteVik.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string mongo = "mongodb://127.0.0.1:27017";
            EMC_instanse.InitBox(mongo, null);
            EMC_instanse.Init(mongo);

            // A protocol with one child, written as a batch and read back by patient and type.
            var head = new EMCProtoM { id = 3350081, patient = 42, author = 7, time = DateTime.UtcNow };
            var child = new EMCProtoM { id = 3350082, patient = 42, author = 7, time = DateTime.UtcNow, parent = "0", header = "0" };
            var (keys, failed) = new ProtoWriter().WriteProtocolsSP(new List<EMCProtoM> { head, child });
            Console.WriteLine($"protocols written: {string.Join(", ", keys)}");
            foreach (var proto in CRCGetter.FindClRcs(42, null))
                Console.WriteLine($"found protocol {proto._id} of patient {proto.patient}, type {proto.id}");

            // A patient created in the EMC service and found again by e-mail.
            var created = AddPatient.Get(new RequestCrObj { pats = new List<CrObj> { new CrObj { fio = "Ivanov Ivan", email = "ivanov@example.org" } } });
            Console.WriteLine($"EMC service: {created.alerts?.code} {created.alerts?.message}");
            var found = GetPatient.Get(new ValteVik.EMC.ECP.Req.ReqPatientM { currentPat = new Patient { email = "IVANOV@example.org" } });
            Console.WriteLine($"patients found by e-mail: {found.patients?.Count}");
        }
    }
}
