/*
 * Checks that EMC_instanse.Init points the patient store at the given connection string and that a
 * patient inserted straight into that collection is then seen by PatReader.
 */
using ECPLib.Common.Patient.Models;
using ValteVik.EMC;
using Xunit;

namespace ValteVik.Tests
{
    public class StartTests
    {
        [Fact]
        public void InitPointsThePatientAndProtocolStoresAtTheGivenServer()
        {
            Hosts.Up();
            EMC_instanse.Init(Hosts.Mongo.ConnectionString);
            Assert.NotNull(EMC_instanse.NC);
            Assert.Equal(Hosts.Mongo.ConnectionString, MngConsts.Patient.Connect);
            EMC_instanse.MC2PP.CurrentPatClctn.InsertOne(new Patient { id = "90000000", fio = "Start Test" });
            // CheckPatientsEmail(null) returns the inserted patient exactly once.
            Assert.Single(PatReader.CheckPatientsEmail(null).FindAll(p => p.id == "90000000"));
        }
    }
}
