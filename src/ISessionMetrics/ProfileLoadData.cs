/*
 * Publishes one WMI instance per session, keyed by session id, from two static concurrent
 * dictionaries. WriteUserProfileLoadDataToWMI scans the user's profile under a lock, adds an
 * instance and its insertion time, and writes event 5001 carrying the statistics as JSON.
 * RemoveSession drops both entries on logoff or disconnect. An hourly timer, started by the static
 * constructor, drops entries older than 60 minutes. WMI reads the data through the enumerator and
 * bind methods.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management.Instrumentation;
using System.Text;
using System.Timers;
using Citrix.Diagnostics;
using Newtonsoft.Json;

namespace ISessionMetrics
{
    [ManagementEntity(Name = "ProfileLoadData")]
    public class ProfileLoadData
    {
        /// <summary>
        /// Keys are the upper-cased session ids from FindSessionDetails, which are also the WMI key
        /// values.
        /// </summary>
        private static ConcurrentDictionary<string, ProfileLoadData> sessions = new ConcurrentDictionary<string, ProfileLoadData>();
        /// <summary>
        /// Insertion times, read only by the hourly cleanup; kept in step with sessions by adding
        /// and removing both together.
        /// </summary>
        private static ConcurrentDictionary<string, DateTime> sessionsTime = new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// Shared by every call, so profile scans and adds run one at a time.
        /// </summary>
        private static Object syncObject = new Object();
        /// <summary>
        /// Ticks every 3,600,000 ms on a thread-pool thread. Combined with the 60-minute age check,
        /// an entry added just after a tick is still under 60 minutes old at the next tick, so it
        /// is removed at the one after, close to 120 minutes in.
        /// </summary>
        private static System.Timers.Timer removeSessionsTimer = new System.Timers.Timer(TimeSpan.FromMinutes(60).TotalMilliseconds);

        [ManagementKey]
        public string SessionId { get; private set; }

        [ManagementProbe]
        public string UserName { get; private set; }

        [ManagementProbe]
        public string UserSid { get; private set; }

        [ManagementProbe]
        public uint FilesCount { get; private set; }

        [ManagementProbe]
        public uint LargeFilesCount { get; private set; }

        [ManagementProbe]
        public UInt64 ProfileSize { get; private set; }

        /// <summary>
        /// Returns a copy of the values, so WMI enumerates a snapshot while other threads add or
        /// remove sessions.
        /// </summary>
        [ManagementEnumerator]
        public static System.Collections.IEnumerable EnumerateProfileLoadData()
        {
            return new List<ProfileLoadData>(sessions.Values);
        }

        [ManagementBind]
        public static ProfileLoadData GetInstance([ManagementName("SessionId")] string id)
        {
            ProfileLoadData profileLoad;
            sessions.TryGetValue(id, out profileLoad);
            // No null checks here - it's okay to return null to indicate 'no access to an instance'
            return profileLoad;
        }

        /// <summary>
        /// The whole scan runs inside the lock, so concurrent desktop-ready events are processed
        /// one after another.
        /// </summary>
        public static void WriteUserProfileLoadDataToWMI(LogonSessionDetails details)
        {
            Cdf.Trace.TraceEntryExit(
                $"ISessionMetrics: GetProfileFolders called in ProfileLoadData");

            // Lock sync object
            lock (syncObject)
            {
                // Get user profile path
                string profilePath = ProfileLoadMetricsUtils.GetUserProfilePath(details.userSid);

                Cdf.Trace.TraceMsg("ISessionMetrics: GetProfileFolders: User profile path is: {0}", profilePath);

                try
                {
                    // If the user has no profile path, ScanProfile throws on the null path, the
                    // catch below traces it, and no instance is added.
                    ProfileFileStatistics profileFileStats = ProfileScanner.ScanProfile(profilePath, details.sessionNumber);

                    // adding details of profile to WMI
                    ProfileLoadData instance = new ProfileLoadData
                    {
                        SessionId = details.sessionId,
                        UserName = details.userName,
                        UserSid = details.userSid,
                        FilesCount = (uint)profileFileStats.TotalFileCount,
                        LargeFilesCount = (uint)profileFileStats.LargeFileCount,
                        ProfileSize = (UInt64)profileFileStats.ProfileSizeByte
                    };

                    // TryAdd does not replace an existing entry: a second desktop-ready for the
                    // same session id keeps the first instance and its first time.
                    sessions.TryAdd(details.sessionId, instance);
                    sessionsTime.TryAdd(details.sessionId, DateTime.Now);

                    var eventLog = new EventLog(Constants.applicationEventLog, ".", Constants.cpmEventLogSource);
                    string sessionId = details.sessionNumber.ToString();

                    string output = string.Empty;
                    try
                    {
                        output = JsonConvert.SerializeObject(profileFileStats);
                    }
                    catch
                    {
                        // Fallback JSON with just the session number and the total size, used if
                        // serialization fails.
                        output = $"{{\"SessionId\": {sessionId}, \"ProfileSizeByte\" : {profileFileStats.ProfileSizeByte}}}";
                    }
        
                    // The message text is the byte size. The raw data is the JSON re-encoded as
                    // UTF-16, the same bytes as Encoding.Unicode.GetBytes(output); "{" becomes 7B
                    // 00.
                    eventLog.WriteEntry(
                        $"{profileFileStats.ProfileSizeByte}",
                        EventLogEntryType.Information,
                        5001,
                        0,
                        Encoding.Convert(Encoding.UTF8, Encoding.Unicode, Encoding.UTF8.GetBytes(output)));
                    eventLog.Dispose();
                }
                catch (System.Exception e)
                {
                    Cdf.Trace.TraceErr("ISessionMetrics: Exception while retrieving folders list, exception: {0}", e.Message);
                }
            }
        }
        /// <summary>
        /// Not under syncObject, so it can run while a scan is in progress; a missing key is
        /// ignored by both TryRemove calls.
        /// </summary>
        public static void RemoveSession(string sessionId)
        {
            Cdf.Trace.TraceEntryExit(
                "ISessionMetrics: ProfileLoadData.RemoveSession for session {0} entry", sessionId);

            ProfileLoadData profileLoad;
            sessions.TryRemove(sessionId, out profileLoad);
            DateTime time;
            sessionsTime.TryRemove(sessionId, out time);

            Cdf.Trace.TraceEntryExit("ISessionMetrics: ProfileLoadData.RemoveSession exit");

        }

        private static void RemoveOldSessions(object sender, ElapsedEventArgs args)
        {
            Cdf.Trace.TraceEntryExit(
                $"ISessionMetrics: RemoveOldSessions entry");
            var targetCreationTime = DateTime.Now.AddMinutes(-60);
            var sessionIdsToRemove = new List<string>();
            // Enumerating a ConcurrentDictionary does not throw when other threads change it; the
            // IDs are collected first and removed in a second loop.
            foreach(var sessionTime in sessionsTime)
            {
                Cdf.Trace.TraceMsg9("ISessionMetrics: Session {0} time {1}", sessionTime.Key, sessionTime.Value);
                if (sessionTime.Value <= targetCreationTime)
                {
                    Cdf.Trace.TraceMsg9("ISessionMetrics: Session {0} is too old - target time", sessionTime.Key, targetCreationTime);
                    sessionIdsToRemove.Add(sessionTime.Key);
                }
            }

            ProfileLoadData profileLoad;
            DateTime time;
            foreach(var sessionId in sessionIdsToRemove)
            {
                Cdf.Trace.TraceMsg9("ISessionMetrics: RemoveOldSessions removing old record for session {0}", sessionId);
                sessionsTime.TryRemove(sessionId, out time);
                sessions.TryRemove(sessionId, out profileLoad);
            }

            Cdf.Trace.TraceEntryExit("ISessionMetrics: RemoveOldSessions exit");
        }

        /// <summary>
        /// Runs once before the type is first used, which attaches RemoveOldSessions and starts the
        /// timer.
        /// </summary>
        static ProfileLoadData()
        {
            removeSessionsTimer.Elapsed += RemoveOldSessions;
            removeSessionsTimer.Enabled = true;
        }
    }
}
