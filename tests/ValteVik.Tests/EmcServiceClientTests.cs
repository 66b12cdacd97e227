/*
 * Tests the EMC client's static request methods against the HTTP service and MongoDB that Hosts.Up
 * starts. Each method has a Get form aimed at EMCConsts.Host and a GetDev form aimed at
 * EMCConsts.HostDev. Most tests write through one method and read back through another, checking
 * the alert code and that main and dev data stay apart. All tests share one service and database,
 * so each test uses its own emails and patient numbers. The last two tests check the error
 * contract: a null request returns code "0" with a message, and an unreachable host returns "500".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ECPLib.Common.Patient.Models;
using UMKBBilling;
using ValteVik.EMC;
using ValteVik.EMC.ClassLib.CmmnMethods;
using ValteVik.EMC.ECP.Req;
using ValteVik.EMC.Requests;
using ValteVik.EMC.ToControllers;
using Xunit;

namespace ValteVik.Tests
{
    public class EmcServiceClientTests
    {
        /// <summary>
        /// With no arguments this gives an empty but non-null patient list, which the
        /// unreachable-host test uses so the request gets past the null check to the HTTP call.
        /// </summary>
        static RequestCrObj Pats(params CrObj[] pats) => new() { pats = pats.ToList() };

        /// <summary>
        /// Wraps all given protocols in a single document for one patient; Docs(1) gives a document
        /// with an empty protocol list.
        /// </summary>
        static RequestAddEmcdocsM Docs(ulong patient, params EMCProtoM[] protocols) =>
            new() { docs = new List<EMCDocumentM> { new() { patient = patient, protocols = protocols.ToList() } } };

        /// <summary>
        /// Every protocol built here shares the same numeric id 1180119, so only _id, header and
        /// time tell them apart.
        /// </summary>
        static EMCProtoM Proto(string id, string header, DateTime time) => new() { _id = id, id = 1180119, header = header, time = time };

        [Fact]
        public void PatientsAreCreatedAndFoundByEmail()
        {
            // Runs the Hosts static constructor on first use, which points the client URLs and
            // Mongo connections at the local hosts.
            Hosts.Up();
            var made = AddPatient.Get(Pats(new CrObj { fio = "Ivanova Anna", email = "anna.j1@example.org", bdate = 631152000 },
                new CrObj { fio = "Petrov Oleg", email = "oleg.j1@example.org" }));
            Assert.Equal("200", made.alerts.code);
            // The service logs one entry per patient sent, so the two patients above give 2.
            Assert.Equal(2, made.mstat.Logs.Count);
            // Adds a patient with the same email on the dev side; the lookups below expect main to
            // return only Ivanova Anna and dev only Dev Anna, so the two stores do not mix.
            AddPatient.GetDev(Pats(new CrObj { fio = "Dev Anna", email = "anna.j1@example.org" }));

            var found = GetPatient.Get(new ReqPatientM { currentPat = new Patient { email = "anna.j1@example.org" } });
            Assert.Equal("200", found.alert.code);
            var anna = Assert.Single(found.patients);
            // birthdate is nullable, so .Value also checks that the value was stored and read back
            // unchanged.
            Assert.Equal(("Ivanova Anna", 631152000L), (anna.fio, anna.birthdate.Value));
            var dev = GetPatient.GetDev(new ReqPatientM { currentPat = new Patient { email = "anna.j1@example.org" } });
            Assert.Equal("Dev Anna", Assert.Single(dev.patients).fio);
        }

        [Fact]
        public void CardDocumentsAreAddedAndFoundByIds()
        {
            Hosts.Up();
            var t = new DateTime(2030, 5, 1);
            // Three protocols in one document give a single alert entry, so alerts counts
            // documents, not protocols.
            var added = AddProtoCmmnM.Get(Docs(20119, Proto("j3-a", "Exam", t), Proto("j3-b", "Lab", t), Proto("j3-c", "Other", t)));
            Assert.Equal(("200", 1), (added.alert.code, added.alerts.Length));
            AddProtoCmmnM.GetDev(Docs(20119, Proto("j3-a", "Dev exam", t)));

            // Asks for two of the three stored _ids; j3-c must not come back, and the headers are
            // compared in request order.
            var req = new ReqProtoCommon { docs = new List<EMCReqCommon> { new() { id = "20119", protocols = new List<string> { "j3-a", "j3-b" } } } };
            var got = GetProtoCmmnM.Get(req);
            Assert.Equal("200", got.alert.code);
            Assert.Equal(new[] { "Exam", "Lab" }, Assert.Single(got.docs).Select(p => p.header));
            // The dev store holds its own j3-a with a different header, so the same _id resolves
            // per host.
            Assert.Equal("Dev exam", Assert.Single(GetProtoCmmnM.GetDev(req).docs[0]).header);
        }

        [Fact]
        public void CoreProtocolsAreFoundByAField()
        {
            Hosts.Up();
            // Core stores the diagnosis code under the "diag" key of values, the key the filter
            // request below names.
            EMCProtocol Core(string diag) => new() { id = 1190119, time = new DateTime(2030, 6, 1), values = new() { ["diag"] = new() { diag } } };
            Assert.Equal("200", AddProtoCommon.GetToUMKB(new ReqEMCDocument { patient = 30119, protocols = new() { Core("J45") } }).alerts.code);
            Assert.Equal("200", AddProtoCommon.GetToUMKBDev(new ReqEMCDocument { patient = 30119, protocols = new() { Core("E11") } }).alerts.code);

            var req = new ReqProtoByFilter { patient = 30119, filter = "diag", fvalue = "J45" };
            // Contains rather than Single, because earlier runs on the same database may have left
            // protocols with the same value.
            Assert.Contains(GetProtoCmmnMFilter.Get(req).docs, p => p.GetValue("diag") == "J45");
            // Reuses the same request with a new value, this time against the dev host, where only
            // E11 was written.
            req.fvalue = "E11";
            Assert.Contains(GetProtoCmmnMFilter.GetDev(req).docs, p => p.GetValue("diag") == "E11");
        }

        [Fact]
        public void ProtocolsAreFoundByAFieldInADateSpan()
        {
            Hosts.Up();
            // j7-a goes to main on 5 March and j7-d to dev on 7 March; both fall inside the 1–31
            // March 2031 span queried below.
            AddProtoCmmnM.Get(Docs(40119, Proto("j7-a", "Span", new DateTime(2031, 3, 5))));
            AddProtoCmmnM.GetDev(Docs(40119, Proto("j7-d", "Span", new DateTime(2031, 3, 7))));

            // The span request names no patient, so matches from any patient can come back; the
            // assertions only look for this test's own _ids.
            var req = new ReqProtoByDateSpan { filter = "header", fvalue = "Span", startDate = new DateTime(2031, 3, 1), endDate = new DateTime(2031, 3, 31) };
            var got = GetProtoCmmnMTimeFilter.Get(req);
            Assert.Equal("200", got.alert.code);
            Assert.Contains(got.docs, p => p._id == "j7-a");
            Assert.Contains(GetProtoCmmnMTimeFilter.GetDev(req).docs, p => p._id == "j7-d");
        }

        [Fact]
        public void UserObjectsAreListed()
        {
            Hosts.Up();
            AddPatient.Get(Pats(new CrObj { name = "Sidorov Ilya|01_01_1990|", fio = "Sidorov Ilya" }));

            var list = GetULDP.Get(new ListRequest { typefilter = new List<string> { "patient" } });
            Assert.Equal("200", list.alerts.code);
            // names maps each idlib to its name, so the key found here links the name to the
            // matching entry in userobjs.
            var idlib = Assert.Single(list.names, n => n.Value == "Sidorov Ilya|01_01_1990|").Key;
            Assert.Equal("patient", Assert.Single(list.userobjs, o => o.idlib == idlib).type);
            // The dev list, even with no type filter, must not hold the object written to main.
            Assert.DoesNotContain(GetULDP.GetDev(new ListRequest()).userobjs, o => o.idlib == idlib);
        }

        [Fact]
        public void EmailResolvesToUserId()
        {
            Hosts.Up();
            // Registers the email-to-id pair on the service; emails it does not know resolve to 0
            // below.
            Hosts.Emc.AddUser("mila.j9@example.org", 4242);
            Assert.Equal(4242u, CheckEmailPatient.CheckEmailByUser("mila.j9@example.org", "key"));
            Assert.Equal(0u, CheckEmailPatient.CheckEmailByUser("nobody.j9@example.org", "key"));
            // The overload without a key must give the same id as the keyed call.
            Assert.Equal(4242u, CheckEmailPatient.CheckEmailByUser("mila.j9@example.org"));
            // Passing true sends the lookup to the dev URL, where this user was not registered, so
            // the result is "404" with no userInfo.
            var dev = CheckEmailPatient.Get(new KeyEmailParameter { email = "mila.j9@example.org" }, true);
            Assert.Equal("404", dev.alert.code);
            Assert.Null(dev.userInfo);
        }

        [Fact]
        public void NullRequestsComeBackAsAlerts()
        {
            Hosts.Up();
            // Each method must return an alert for a null request instead of throwing; the list
            // covers both the Get and GetDev forms.
            var alerts = new[]
            {
                AddPatient.Get(null).alerts, AddPatient.GetDev(null).alerts, GetPatient.Get(null).alert, GetPatient.GetDev(null).alert,
                AddProtoCmmnM.Get(null).alert, AddProtoCmmnM.GetDev(null).alert, AddProtoCommon.GetToUMKB(null).alerts,
                AddProtoCommon.GetToUMKBDev(null).alerts, GetProtoCmmnM.Get(null).alert, GetProtoCmmnM.GetDev(null).alert,
                GetProtoCmmnMFilter.Get(null).alert, GetProtoCmmnMFilter.GetDev(null).alert,
                GetProtoCmmnMTimeFilter.Get(null).alert, GetProtoCmmnMTimeFilter.GetDev(null).alert,
                GetULDP.Get(null).alerts, GetULDP.GetDev(null).alerts,
            };
            Assert.All(alerts, a => Assert.Equal(("0", "ARGS MUST BE NOT NULL"), (a.code, a.message)));
            // Only the code is checked for CheckEmailPatient.
            Assert.Equal("0", CheckEmailPatient.Get(null).alert.code);
            Assert.Null(GetULDP.Get(null).userobjs);
            Assert.Null(GetULDP.GetDev(null).userobjs);
        }

        [Fact]
        public void AnUnreachableServiceComesBackAsA500Alert()
        {
            Hosts.Up();
            // Binding to port 0 lets the OS choose a free port; stopping the listener leaves that
            // port with nothing listening, so connections to it are refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string closed = $"http://localhost:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            listener.Stop();
            // The URLs are shared statics read by every test, so they are saved here and restored
            // in the finally block.
            string host = EMCConsts.Host, hostDev = EMCConsts.HostDev, user = ConstsBilly.getUserInfoByEmail;
            EMCConsts.Host = EMCConsts.HostDev = closed;
            ConstsBilly.getUserInfoByEmail = closed + "api/user/getUserInfoByEmail";
            try
            {
                // Every request is non-null so that each call gets past the null check and fails
                // at the HTTP stage.
                var pats = new ReqPatientM { currentPat = new Patient { email = "x@example.org" } };
                var alerts = new[]
                {
                    AddPatient.Get(Pats()).alerts, AddPatient.GetDev(Pats()).alerts, GetPatient.Get(pats).alert, GetPatient.GetDev(pats).alert,
                    AddProtoCmmnM.Get(Docs(1)).alert, AddProtoCmmnM.GetDev(Docs(1)).alert,
                    AddProtoCommon.GetToUMKB(new ReqEMCDocument()).alerts, AddProtoCommon.GetToUMKBDev(new ReqEMCDocument()).alerts,
                    GetProtoCmmnM.Get(new ReqProtoCommon()).alert, GetProtoCmmnM.GetDev(new ReqProtoCommon()).alert,
                    GetProtoCmmnMFilter.Get(new ReqProtoByFilter()).alert, GetProtoCmmnMFilter.GetDev(new ReqProtoByFilter()).alert,
                    GetProtoCmmnMTimeFilter.Get(new ReqProtoByDateSpan()).alert, GetProtoCmmnMTimeFilter.GetDev(new ReqProtoByDateSpan()).alert,
                    GetULDP.Get(new ListRequest()).alerts, GetULDP.GetDev(new ListRequest()).alerts,
                };
                Assert.All(alerts, a => Assert.Equal("500", a.code));
                Assert.Equal("500", CheckEmailPatient.Get(new KeyEmailParameter { email = "x@example.org" }).alert.code);
                // CheckEmailByUser reports the failed call as 0, not as an alert.
                Assert.Equal(0u, CheckEmailPatient.CheckEmailByUser("x@example.org", "key"));
            }
            finally
            {
                (EMCConsts.Host, EMCConsts.HostDev, ConstsBilly.getUserInfoByEmail) = (host, hostDev, user);
            }
        }
    }
}
