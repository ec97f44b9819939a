using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using ISessionMetrics;
using Microsoft.Win32;
using Xunit;

namespace ISessionMetrics.Tests
{
    /// <summary>
    /// The agent, started once by its own entry point on Mono's event log and registry in a
    /// temporary folder; events reach it as event files, as they reach the stand-in reader.
    /// </summary>
    public sealed class Agent
    {
        /// <summary>
        /// S-1-5-19 is the well-known SID of NT AUTHORITY\LOCAL SERVICE, the account that
        /// AddSession registers; the constructor stores the profile folder under this SID.
        /// </summary>
        public const string UserSid = "S-1-5-19";

        /// <summary>
        /// A fresh GUID in "N" form (32 hex digits) gives each fixture its own folder, so runs
        /// share no log files or registry data.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "ISessionMetrics.Tests." + Guid.NewGuid().ToString("N"));
        private readonly StringWriter trace = new StringWriter();
        private readonly TextWriter traceWriter;
        private int eventFiles;

        public Agent()
        {
            Directory.CreateDirectory(Path.Combine(Root, "events", Constants.securityEventLog));
            // Both variables are process-wide and are set before any log or registry access below.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Root, "events"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            // Created empty so that SetToggle in the tests can open it for writing.
            Registry.LocalMachine.CreateSubKey(Constants.FEATURE_TOGGLE_REGISTRY).Close();
            string profileFolder = Directory.CreateDirectory(Path.Combine(Root, "profile")).FullName;
            // This 300-byte file and the 45-byte file in Documents make up the 2 files and 345
            // bytes that the DesktopReady test expects.
            File.WriteAllBytes(Path.Combine(profileFolder, "ntuser.dat"), new byte[300]);
            File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(profileFolder, "Documents")).FullName, "a.txt"), new byte[45]);
            // Stores the profile folder under UserSid, which is the SID that the DesktopReady test
            // expects the session to carry.
            using (RegistryKey profile = Registry.LocalMachine.CreateSubKey(Constants.userProfilePathKey + @"\" + UserSid))
            {
                profile.SetValue("ProfileImagePath", profileFolder);
            }
            traceWriter = TextWriter.Synchronized(trace);
            Console.SetError(traceWriter);
            // Main is private and static, and it is given an empty argument array; a background
            // thread does not keep the test process alive if Main never returns.
            MethodInfo main = typeof(MetricCollector).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            new Thread(() => main.Invoke(null, new object[] { new string[0] })) { IsBackground = true }.Start();
            // Returns only once the watcher is enabled. Files present at that moment are marked as
            // seen and never reported, so only events dropped after this are handled.
            WaitFor(() => Trace.Contains("ISessionMetrics: Sucessfully started event log watcher."));
        }

        /// <summary>
        /// Read under the lock that the synchronized writer takes, as the agent's threads write on.
        /// </summary>
        public string Trace
        {
            get
            {
                lock (traceWriter)
                {
                    return trace.ToString();
                }
            }
        }

        /// <summary>
        /// Reads the log again while Mono is still writing an entry to it.
        /// </summary>
        public static IList<EventLogEntry> ApplicationLog()
        {
            // Attempts 0 to 19 catch the exception and sleep 50 ms. At attempt 20 the filter is
            // false and the NullReferenceException reaches the caller, so the retries last about
            // one second.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (EventLog log = new EventLog(Constants.applicationEventLog))
                    {
                        return log.Entries.Cast<EventLogEntry>().ToList();
                    }
                }
                catch (NullReferenceException) when (attempt < 20)
                {
                    Thread.Sleep(50);
                }
            }
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Up to 200 checks 100 ms apart, about 20 seconds; the assert checks once more, so a
            // condition met during the last sleep still passes.
            for (int i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition(), "timed out");
        }

        /// <summary>
        /// Writes the event next to the log's folder and moves it in whole, after those dropped
        /// before it.
        /// </summary>
        public void Drop(string logName, string eventXml)
        {
            // The third drop, for example, is named 0003.xml.
            string name = (++eventFiles).ToString("D4") + ".xml";
            // The file is written under Root, the parent of the events folder, so the move is a
            // rename within one folder tree and the watcher never loads a half-written file.
            string path = Path.Combine(Root, name);
            File.WriteAllText(path, eventXml);
            File.Move(path, Path.Combine(Root, "events", logName, name));
        }

        public void ProcessStarted(string processName, string subjectSid, string targetDomain, string targetUser, string systemTime)
        {
            Drop(Constants.securityEventLog,
                "<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><EventID>4688</EventID>" +
                "<TimeCreated SystemTime='" + systemTime + "'/></System><EventData>" +
                "<Data Name='SubjectUserSid'>" + subjectSid + "</Data><Data Name='NewProcessName'>" + processName + "</Data>" +
                "<Data Name='TargetUserName'>" + targetUser + "</Data><Data Name='TargetDomainName'>" + targetDomain + "</Data>" +
                "</EventData></Event>");
        }

        public void DesktopReady(uint sessionNumber)
        {
            Drop(Constants.applicationEventLog,
                "<Event><System><Provider Name='" + Constants.cpmEventLogSource + "'/><EventID>" + Constants.desktopReadyEventID + "</EventID></System>" +
                "<EventData><Binary>" + BitConverter.ToString(BitConverter.GetBytes(sessionNumber)).Replace("-", "") + "</Binary></EventData></Event>");
        }

        public void SessionEnded(int eventId, params string[] data)
        {
            // Takes the text between the header's first two single quotes as the provider name.
            string desktopService = Constants.cdsHeader.Split('\'')[1];
            // Each data string becomes one Data element; with no strings, a single empty Data
            // element is written.
            Drop(Constants.applicationEventLog,
                "<Event><System><Provider Name='" + desktopService + "'/><EventID>" + eventId + "</EventID></System>" +
                "<EventData><Data>" + string.Join("</Data><Data>", data) + "</Data></EventData></Event>");
        }

        /// <summary>
        /// Registers the session for NT AUTHORITY\LOCAL SERVICE and returns its key in lower case.
        /// </summary>
        public static string AddSession(uint sessionNumber)
        {
            // Guid.ToString gives lower-case hex with hyphens, so tests upper-case it before
            // looking up ProfileLoadData.
            string sessionKey = Guid.NewGuid().ToString();
            // The key is named by the session number and holds the account NT AUTHORITY\LOCAL
            // SERVICE, whose SID is UserSid.
            using (RegistryKey session = Registry.LocalMachine.CreateSubKey(Constants.sessionsKeyName + @"\" + sessionNumber))
            {
                session.SetValue("SessionKey", sessionKey);
                session.SetValue("Domain", "NT AUTHORITY");
                session.SetValue("UserName", "LOCAL SERVICE");
            }
            return sessionKey;
        }
    }
}
