/*
 * Tests storing, reading, adding and merging a patient's mutations through Mutations, and how the
 * patient's genpassport_exist flag follows the stored set. Each test first inserts a patient with
 * Patients.UpSert, because the flag is kept on that patient record. The second test covers ids of
 * the wrong form, empty sets and patients with no record.
 */
using System.Collections.Generic;
using System.Linq;
using Common.Methods;
using ECPLib.Common.Patient.Models;
using Xunit;
using Patients = ValteVik.EMC.ECP.Methods.Patients.Patients;

namespace ValteVik.Tests
{
    public class MutationsTests
    {
        [Fact]
        public void StoresReadsAndReplacesAPatientsMutations()
        {
            Hosts.Up();
            // The patient id ends in "0119", and the mutation record drops that ending: "52810119"
            // is read back with Id "5281".
            const string id = "52810119";
            Assert.Null(Patients.UpSert(EcpJobsTests.MakePatient(id)));
            var added = Mutations.AddPatientMutations(id, new Dictionary<string, Mutation>
            {
                ["rs1799853"] = new Mutation { code = "rs1799853", gene = "CYP2C9", allele1 = "C", allele2 = "T" },
                ["rs9923231"] = new Mutation { code = "rs9923231", gene = "VKORC1", allele1 = "G", allele2 = "A" },
            });
            Assert.Equal("200", added.Alert.Code);
            // Storing a non-empty set raises the genpassport flag on the patient.
            Assert.True(Patients.GetPatient(id).genpassport_exist);
            var read = Mutations.GetPatientMutations(id).ModelMutations;
            Assert.Equal("5281", read.Id);
            Assert.Equal(("CYP2C9", "T"), (read.Mutations["rs1799853"].gene, read.Mutations["rs1799853"].allele2));

            // AddPatientMutations replaces the stored set, so only the new key is left afterwards.
            Mutations.AddPatientMutations(id, new Dictionary<string, Mutation> { ["rs4244285"] = new Mutation { code = "rs4244285", gene = "CYP2C19", allele1 = "G" } });
            Assert.Equal(new[] { "rs4244285" }, Mutations.GetPatientMutations(id).ModelMutations.Mutations.Keys);

            // SetPatientMutations merges into the stored set: the earlier key stays and the new
            // key is added.
            var set = Mutations.SetPatientMutations(id, new Dictionary<string, Mutation> { ["rs1057910"] = new Mutation { code = "rs1057910", gene = "CYP2C9", allele1 = "A" } });
            Assert.Equal(new[] { "rs1057910", "rs4244285" }, set.ModelMutations.Mutations.Keys.OrderBy(k => k));
            Assert.True(Patients.GetPatient(id).genpassport_exist);
        }

        [Fact]
        public void MutationFaultPaths()
        {
            Hosts.Up();
            // Ids that do not have the expected form, whether non-numeric, empty or negative, are
            // refused with "400".
            Assert.Equal("400", Mutations.GetPatientMutations("P-17").Alert.Code);
            Assert.Equal("400", Mutations.AddPatientMutations("", new Dictionary<string, Mutation>()).Alert.Code);
            Assert.Equal("400", Mutations.SetPatientMutations("-5", new Dictionary<string, Mutation>()).Alert.Code);

            // Replacing with an empty set raises no passport flag; an empty stored set clears it on read.
            const string id = "52820119";
            Assert.Null(Patients.UpSert(EcpJobsTests.MakePatient(id)));
            Mutations.AddPatientMutations(id, new Dictionary<string, Mutation>());
            Assert.False(Patients.GetPatient(id).genpassport_exist);
            Assert.Null(Patients.UpdateGenpassportExist(id, true));
            Assert.Empty(Mutations.GetPatientMutations(id).ModelMutations.Mutations);
            Assert.False(Patients.GetPatient(id).genpassport_exist);
            // An id with no patient gives an empty set, and reading it does not create the
            // patient.
            Assert.Empty(Mutations.GetPatientMutations("99990119").ModelMutations.Mutations);
            Assert.Null(Patients.GetPatient("99990119"));
        }
    }
}
