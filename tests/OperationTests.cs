using System;
using System.Linq;
using System.ServiceModel;
using System.Xml;
using System.Xml.Linq;
using Xunit;

namespace XProtectBridge.Tests
{
    // SOAP calls against one running program and the stand-in's site data
    public class OperationTests : IClassFixture<RunningProgram>
    {
        private const string Site = "11111111-0000-0000-0000-000000000001";
        /// <summary>
        /// Used only to poll with a session that was set up on the first recorder, which must be
        /// refused.
        /// </summary>
        private const string Recorder2 = "22222222-0000-0000-0000-000000000002";
        /// <summary>
        /// The two event ids the poll test subscribes to; they match EventId attributes of the
        /// first recorder's EventStatus elements.
        /// </summary>
        private const string MotionStarted = "66666666-0000-0000-0000-000000000001";
        private const string MotionStopped = "66666666-0000-0000-0000-000000000002";
        /// <summary>
        /// The uri passed to every login; the answer's uri must equal it.
        /// </summary>
        private static readonly Uri Vms = new Uri("http://localhost:8081/");
        private readonly IMIPService client;

        public OperationTests(RunningProgram program)
        {
            client = program.Client();
        }

        /// <summary>
        /// Each test that needs items calls this itself, since the shared process may have been
        /// logged out by another test.
        /// </summary>
        private LoginAttributes Login()
        {
            return client.LoginBasic("admin", "admin-pass", Vms);
        }

        [Fact]
        public void LoginBasicAnswersTheLoginAndAWrongPasswordLeavesTheNextLoginWorking()
        {
            // The failing login comes first so the test proves that a rejected password does not
            // stop the next correct login from working.
            Assert.ThrowsAny<FaultException>(() => client.LoginBasic("admin", "wrong", Vms));
            LoginAttributes login = Login();
            Assert.NotEmpty(login.Token);
            // TokenTimeToLive arrives as a numeric string, and only its sign is checked.
            Assert.True(long.Parse(login.TokenTimeToLive) > 0);
            Assert.Equal(Vms, login.uri);
            Assert.Equal(Site, login.serverid);
        }

        [Fact]
        public void LoginWindowsLogsInTheUserWithADomain()
        {
            LoginAttributes login = client.LoginWindows("CORP", "operator", "operator-pass", Vms);
            Assert.NotEmpty(login.Token);
            Assert.Equal(Site, login.serverid);
        }

        [Fact]
        public void LogoutLeavesNoSiteInTheConfiguration()
        {
            Login();
            Assert.NotEmpty(client.GetConfiguration().ChildNodes);
            client.Logout(Vms);
            Assert.Empty(client.GetConfiguration().ChildNodes);
        }

        /// <summary>
        /// Joins the direct Camera children's names in each top-level group with commas, and the
        /// groups with "|". For example, groups holding Lobby and Yard, then Hall, give
        /// "Lobby,Yard|Hall".
        /// </summary>
        private static string CamerasByGroup(XmlElement root)
        {
            return string.Join("|", root.ChildNodes.Cast<XmlElement>()
                .Select(group => string.Join(",", group.SelectNodes("item[@kind='Camera']/@name").Cast<XmlNode>().Select(name => name.Value))));
        }

        [Fact]
        public void GetCamerasAnswersTheUserAndTheSystemTreesAndRefusesAnUnknownServer()
        {
            Login();
            // The same three cameras are grouped differently: the user tree by its own folders,
            // the system tree by recorder. A random server id must raise a SOAP fault.
            Assert.Equal("Lobby,Yard|Hall", CamerasByGroup(client.GetCamerasUser(Site)));
            Assert.Equal("Lobby,Hall|Yard", CamerasByGroup(client.GetCamerasSystem(Site)));
            Assert.ThrowsAny<FaultException>(() => client.GetCamerasSystem(Guid.NewGuid().ToString()));
        }

        [Fact]
        public void GetServersAnswersOnlyTheRecordingServers()
        {
            Login();
            var servers = client.GetServers(Site).ChildNodes.Cast<XmlElement>();
            // Only the two recording servers come back, in site order; other kinds of items are
            // left out.
            Assert.Equal(new[] { "Recorder 1", "Recorder 2" }, servers.Select(server => server.GetAttribute("name")));
        }

        [Fact]
        public void GetConfigurationAnswersTheNestedSystemTree()
        {
            Login();
            XmlElement root = client.GetConfiguration();
            // The one top child is the site, and the path checks the nesting site, recorder,
            // camera, preset. Three cameras appear anywhere in the tree.
            Assert.Equal(1, root.ChildNodes.Count);
            Assert.NotNull(root.SelectSingleNode("item[@id='" + Site + "']/item[@name='Recorder 1']/item[@name='Lobby']/item[@name='Desk']"));
            Assert.Equal(3, root.SelectNodes("//item[@kind='Camera']").Count);
        }

        [Fact]
        public void GetPresetsJoinsTheNamesAndIsEmptyForACameraWithNone()
        {
            // Runs without logging in. The preset names are joined with ';' in tree order, and a
            // camera without presets gives an empty string rather than a fault.
            Assert.Equal("Door;Desk", client.getPresets("33333333-0000-0000-0000-000000000001"));
            Assert.Equal("", client.getPresets("33333333-0000-0000-0000-000000000002"));
        }

        [Fact]
        public void PollConfigServerAnswersTheSubscribedEventsOnceWithWholeSecondsAndASecondSetupStartsAgain()
        {
            string token = Login().Token;
            // The first server in the answer is Recorder 1, whose statuses are polled.
            string recorder = client.GetServers(Site).ChildNodes.Cast<XmlElement>().First().GetAttribute("id");
            string session = client.SetupPollConfigServer(recorder, token, MotionStarted, MotionStopped);

            var events = XElement.Parse(client.PollConfigServer(recorder, session, token)).Elements("Events")
                .Select(e => e.Element("EventId").Value + " " + e.Element("Timestamp").Value);
            Assert.Equal(new[] { MotionStarted + " 2026-12-13 10:00:05", MotionStopped + " 2026-12-13 10:00:17", "True 2026-12-13 09:59:58" }, events);
            // The session has already received every status, so a second poll yields an empty
            // root.
            Assert.Equal("<root></root>", client.PollConfigServer(recorder, session, token));
            // A new setup gets a new session with nothing received yet, so all three statuses come
            // again.
            string again = client.SetupPollConfigServer(recorder, token, MotionStarted, MotionStopped);
            Assert.Equal(3, XElement.Parse(client.PollConfigServer(recorder, again, token)).Elements("Events").Count());
            Assert.ThrowsAny<FaultException>(() => client.PollConfigServer(Recorder2, session, token));
        }
    }
}
