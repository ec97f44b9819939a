using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using ISessionMetrics;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ISessionMetrics.Tests
{
    public class AgentTests : IClassFixture<Agent>
    {
        private readonly Agent agent;

        public AgentTests(Agent agent)
        {
            this.agent = agent;
        }

        [Fact]
        public void Start_WritesTheStartMarker()
        {
            Assert.Contains(Agent.ApplicationLog(), entry => entry.InstanceId == Constants.IsessionStartEventID);
        }

        [Fact]
        public void Start_ReturnsFalseWhenTheLogCannotBeRead()
        {
            string eventLogType = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + System.IO.Path.Combine(agent.Root, "no-security-log"));
            try
            {
                Assert.False(MetricCollector.subscribe());
            }
            finally
            {
                // Restored in finally because the variable is process-wide and later reads of the
                // application log go through it.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", eventLogType);
            }
        }

        [Fact]
        public void FeatureToggle_DisabledIgnoresDesktopReadyUntilEnabledAgain()
        {
            string sessionKey = Agent.AddSession(3).ToUpper();
            SetToggle("False");
            agent.DesktopReady(3);
            // This trace line shows that the disabled event was handled, so the null that follows
            // does not just come too early.
            Agent.WaitFor(() => agent.Trace.Contains("ISessionMetrics: feature toggle  False"));
            Assert.Null(ProfileLoadData.GetInstance(sessionKey));

            SetToggle("True");
            agent.DesktopReady(3);
            // The second event registers the session once the toggle reads True again.
            Agent.WaitFor(() => ProfileLoadData.GetInstance(sessionKey) != null);
        }

        [Fact]
        public void SessionStart_WritesShellAndUserinitEvents()
        {
            string userSid = "S-1-5-21-1004336348-1177238915-682003330-1001";
            agent.ProcessStarted(Constants.windowsExplorerPath, userSid, "CONTOSO", "alice", "2026-12-13T10:20:30.1234567Z");
            agent.ProcessStarted(Constants.userinitProcessPath, Constants.localSystemSID, "NT AUTHORITY", "LOCAL SERVICE", "2026-12-13T10:20:31Z");

            // Only userinit is awaited: the explorer event was dropped first, so its entry is
            // written by then.
            Agent.WaitFor(() => Agent.ApplicationLog().Any(entry => entry.InstanceId == Constants.userinitEventID));
            EventLogEntry shell = Agent.ApplicationLog().Single(entry => entry.InstanceId == Constants.shellEventID && entry.ReplacementStrings[0] == userSid);
            // The expected text is month-day-two-digit-year with four fraction digits:
            // 2026-12-13T10:20:30.1234567Z becomes 12-13-26 10:20:30.1234, and a time with no
            // fraction gets .0000.
            Assert.Equal("12-13-26 10:20:30.1234", shell.ReplacementStrings[1]);
            EventLogEntry userinit = Agent.ApplicationLog().Single(entry => entry.InstanceId == Constants.userinitEventID);
            // The userinit event comes from the local system SID but is written with UserSid, the
            // SID of the target account NT AUTHORITY\LOCAL SERVICE.
            Assert.Equal(new[] { Agent.UserSid, "12-13-26 10:20:31.0000" }, userinit.ReplacementStrings);
        }

        [Fact]
        public void SessionStart_SkipsExplorerOfSystemAndUnmappedAccounts()
        {
            string userSid = "S-1-5-21-1004336348-1177238915-682003330-1002";
            // Taken before dropping, since earlier tests leave their entries in the log.
            int before = Agent.ApplicationLog().Count;
            agent.ProcessStarted(Constants.windowsExplorerPath, Constants.localSystemSID, "NT AUTHORITY", "SYSTEM", "2026-12-13T11:00:00Z");
            agent.ProcessStarted(Constants.userinitProcessPath, userSid, "NOWHERE", "nobody", "2026-12-13T11:00:01Z");
            agent.ProcessStarted(Constants.icastProcessPath, userSid, "CONTOSO", "bob", "2026-12-13T11:00:02Z");

            // Once an entry naming userSid appears, the count must have grown by exactly one, so
            // the explorer event of SYSTEM and the event of the unmapped NOWHERE\nobody account
            // added nothing.
            Agent.WaitFor(() => Agent.ApplicationLog().Any(entry => entry.ReplacementStrings.Contains(userSid)));
            Assert.Equal(before + 1, Agent.ApplicationLog().Count);
        }

        [Fact]
        public void DesktopReady_KeepsTheSessionAndWritesItsStatistics()
        {
            string sessionKey = Agent.AddSession(2).ToUpper();
            // Counted first, since sessions added by other tests stay registered.
            int before = ProfileLoadData.EnumerateProfileLoadData().Cast<ProfileLoadData>().Count();
            // No session 77 is registered, and its event is dropped first, so it is handled before
            // session 2's; the count below shows that it added nothing.
            agent.DesktopReady(77);
            agent.DesktopReady(2);

            Agent.WaitFor(() => ProfileLoadData.GetInstance(sessionKey) != null);
            ProfileLoadData session = ProfileLoadData.GetInstance(sessionKey);
            Assert.Equal(before + 1, ProfileLoadData.EnumerateProfileLoadData().Cast<ProfileLoadData>().Count());
            Assert.Equal(Agent.UserSid, session.UserSid);
            // Two files and 300 + 45 = 345 bytes: the profile that the fixture stored under
            // UserSid.
            Assert.Equal(2u, session.FilesCount);
            Assert.Equal(0u, session.LargeFilesCount);
            Assert.Equal(345ul, session.ProfileSize);

            EventLogEntry written = null;
            // The statistics arrive later as event 5001; LastOrDefault takes the newest entry
            // whose JSON names session 2.
            Agent.WaitFor(() => (written = Agent.ApplicationLog().LastOrDefault(entry => entry.InstanceId == 5001 && (int)Statistics(entry)["SessionId"] == 2)) != null);
            Assert.Equal("345", written.Message);
            Assert.Equal(345, (long)Statistics(written)["ProfileSizeByte"]);
            Assert.Equal(2, (int)Statistics(written)["TotalFileCount"]);
        }

        [Fact]
        public void LogoffAndDisconnect_RemoveTheSession()
        {
            string loggedOff = Agent.AddSession(4);
            string disconnected = Agent.AddSession(5);
            agent.DesktopReady(4);
            agent.DesktopReady(5);
            // Waiting for session 5 is enough, since session 4's event was dropped before it.
            Agent.WaitFor(() => ProfileLoadData.GetInstance(disconnected.ToUpper()) != null);

            agent.SessionEnded(Constants.logoffEventID, loggedOff);
            // The disconnect event carries the session key followed by "2" and "rdp".
            agent.SessionEnded(Constants.disconnectEventID, disconnected, "2", "rdp");
            Agent.WaitFor(() => ProfileLoadData.GetInstance(disconnected.ToUpper()) == null);
            // No wait is needed: the logoff event was dropped before the disconnect event that was
            // just awaited.
            Assert.Null(ProfileLoadData.GetInstance(loggedOff.ToUpper()));
        }

        private static JObject Statistics(EventLogEntry entry)
        {
            // Data holds a JSON object as UTF-16 little-endian text.
            return JObject.Parse(Encoding.Unicode.GetString(entry.Data));
        }

        private void SetToggle(string enabled)
        {
            // Only trace written after this point counts, so a "feature enabled" line from an
            // earlier toggle cannot end the wait early.
            int seen = agent.Trace.Length;
            // Opened writable, because SetValue on a read-only key throws.
            using (RegistryKey toggle = Registry.LocalMachine.OpenSubKey(Constants.FEATURE_TOGGLE_REGISTRY, true))
            {
                toggle.SetValue("ProfileLoadDataCollection", enabled);
            }
            // Returns once the agent reports the new value in its trace.
            Agent.WaitFor(() => agent.Trace.Substring(seen).Contains("feature enabled: " + enabled));
        }
    }
}
