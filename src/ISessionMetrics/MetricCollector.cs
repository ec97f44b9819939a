/*
 * Runs as a long-lived process that turns Windows event log records into per-session metrics. Main
 * loads a registry feature toggle and watches it through WMI, then starts two event log watchers.
 * The first watches the Security log for process-creation records of explorer, userinit and IcaSt,
 * and writes each one back to the Application log as event 1001 or 1002 with a user SID and a UTC
 * time. The second watches the Application log: a desktop-ready record, when the toggle is on,
 * triggers a profile scan whose result goes into the ProfileLoadData WMI provider, and logoff or
 * disconnect records remove that session's entry. The static IsFeatureEnabled flag is shared
 * between the WMI callback and the watcher callbacks.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Management;
using System.Security.Principal;
using System.Threading;

namespace ISessionMetrics
{
    public class MetricCollector
    {
        /// <summary>
        /// Starts false and is set by the direct HandleFeatureToggleEvent call in Main before
        /// either watcher exists; after that, WMI callbacks write it and event log callbacks read
        /// it, with no lock.
        /// </summary>
        private static bool IsFeatureEnabled;
        static void Main(string[] args)
        {
            Cdf.Trace.TraceMsg("ISessionMetrics: Starting main method....");
            // Subscribe to events
            FeatureToggleSubscribe();
            // The WMI watcher fires on changes, so this direct call with null arguments loads the
            // current setting; the handler never reads sender or e.
            HandleFeatureToggleEvent(null, null);
            // subscribe also writes event 1003 to the Application log before it creates the
            // Security log watcher.
            bool isSuccessProcessWatcher = subscribe();
            bool isSuccessLogonLogoffWatcher = subscribeLogonLogoffDisconnect();

            // Either watcher on its own keeps the process alive; with neither, Main traces the
            // failure and exits.
            if (isSuccessProcessWatcher || isSuccessLogonLogoffWatcher)
            {
                Cdf.Trace.TraceMsg("ISessionMetrics: Sucessfully started event log watcher.");
                ProfileLoadDataProvider.Registerprovider();

                // ProfileLoadData entries are added only by the logon/logoff/disconnect handler,
                // so without that watcher the WMI type is unregistered again while the Security
                // log watcher keeps running.
                if (!isSuccessLogonLogoffWatcher)
                {
                    ProfileLoadDataProvider.Unregisterprovider();
                    Cdf.Trace.TraceMsg("ISessionMetrics: Could not start logon, logoff and Disconnect event watcher");
                }

                // Keep the main thread live
                Thread.Sleep(Timeout.Infinite);
            }
            else
            {
                Cdf.Trace.TraceMsg("ISessionMetrics: Could not start event log watcher, exiting the application");
            }
            ProfileLoadDataProvider.Unregisterprovider();

        }
        /*
         * Subscribe to feature Toggle
         */
        public static void FeatureToggleSubscribe()
        {
            Cdf.Trace.TraceMsg("ISessionMetrics: Starting feature Toggle subscription....");
               
            // If building or starting the watcher throws a ManagementException, the failure is
            // only traced and the toggle keeps the value read at startup.
            try
            {
                
                // Create a WqlEventQuery to filter for the specific registry value
                var query = new WqlEventQuery(Constants.featureToggleQuery);

                // Create an instance of ManagementEventWatcher with the query
                var watcher = new ManagementEventWatcher(query);
                watcher.EventArrived += new EventArrivedEventHandler(HandleFeatureToggleEvent);
                // Start begins asynchronous delivery, so HandleFeatureToggleEvent runs on a WMI
                // thread each time the watched value changes.
                watcher.Start();
            }
            catch (ManagementException ex)
            {
                Cdf.Trace.TraceMsg("ISessionMetrics: An error occurred: " + ex.Message);
            }
        }

        private static void HandleFeatureToggleEvent(object sender, EventArrivedEventArgs e)
        {
            Cdf.Trace.TraceMsg("Received an event");
            // On a 64-bit OS the 64-bit view is used explicitly, so a 32-bit build of this process
            // reads the native key rather than its redirected copy.
            RegistryView regView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, regView))
                using (RegistryKey subKey = baseKey.OpenSubKey(Constants.FEATURE_TOGGLE_REGISTRY, true))
                {
                    if (subKey != null)
                    {
                        // A missing value falls back to the default true. A DWORD converts as
                        // nonzero: 0 gives false, 1 gives true. A string must parse as True or
                        // False, so a string "0" throws FormatException, which the catch traces,
                        // and the flag keeps its previous value.
                        IsFeatureEnabled = Convert.ToBoolean(subKey.GetValue("ProfileLoadDataCollection", true));
                        Cdf.Trace.TraceMsg("ISessionMetrics: Profile Load Data Collection feature enabled: {0}", IsFeatureEnabled);
                    }
                    else
                    {
                        IsFeatureEnabled = true; // Default to true if the key is not in registry
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including opening the key writable without rights, leaves
                // IsFeatureEnabled unchanged.
                Cdf.Trace.TraceMsg("ISessionMetrics: Error occurred in reading Registry {0}", ex.Message);
            }
        }
        public static bool subscribe()
        {
            Cdf.Trace.TraceMsg("ISessionMetrics: Starting event log subscription....");

            // Writing Event ID: 1003 as do not know when profile agent runs so doing it at the start. 
            // This is just an event to trigger the agent and process all the existing sessions
            using (EventLog eventLog = new EventLog(Constants.applicationEventLog))
            {
                // This write comes before the try below, so an exception from it is not turned
                // into a false return.
                eventLog.Source = Constants.cpmEventLogSource;
                eventLog.WriteEvent(new EventInstance(Constants.IsessionStartEventID, 0, EventLogEntryType.Information));
            }

            try
            {
                Cdf.Trace.TraceMsg("ISessionMetrics: Creating the subscription to event log query");
                // Because processFilterQuery is used, only 4688 process-creation records for the
                // three paths in Constants reach HandleSecurityLogEvent.
                EventLogWatcher watcher = new EventLogWatcher(
                    new EventLogQuery(Constants.securityEventLog,
                            PathType.LogName,
                            Constants.processFilterQuery));
                watcher.EventRecordWritten += new EventHandler<EventRecordWrittenEventArgs>(HandleSecurityLogEvent);
                // Setting Enabled starts the subscription; records then arrive on a watcher
                // thread, not on Main's thread.
                watcher.Enabled = true;
                // True means the watcher was created and enabled; no reference to the watcher is
                // kept here.
                return true;
            }
            catch (Exception ex)
            {
                Cdf.Trace.TraceMsg("ISessionMetrics: Error reading the log: {0}", ex.Message);
                // Any exception from creating or enabling the watcher reaches Main as false.
                return false;
            }
        }

        public static bool subscribeLogonLogoffDisconnect()
        {
            Cdf.Trace.TraceMsg("ISessionMetrics: Starting logon, logoff and Disconnect subscription....");

            try
            {
                Cdf.Trace.TraceMsg("ISessionMetrics: Creating the subscription to logon, logoff and Disconnect query");
                // Same pattern as subscribe on the Application log; Main treats a false result
                // here as a reason to unregister the WMI provider.
                EventLogWatcher watcher = new EventLogWatcher(
                    new EventLogQuery(Constants.applicationEventLog,
                            PathType.LogName,
                            Constants.logonOrLogoffOrDisconnectQuery));
                watcher.EventRecordWritten += new EventHandler<EventRecordWrittenEventArgs>(HandleLogonLogoffDisconnectLogEvent);
                watcher.Enabled = true;
                return true;
            }
            catch (Exception ex)
            {
                Cdf.Trace.TraceMsg("ISessionMetrics: Error reading the logon, logoff and Disconnect event: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Dispatches Application log records by event ID. Desktop ready adds a session's profile
        /// metrics, logoff and disconnect remove them, and any other ID is just released. Each
        /// switch branch disposes the record, either in finally or directly.
        /// </summary>
        public static void HandleLogonLogoffDisconnectLogEvent(Object obj, EventRecordWrittenEventArgs arg)
        {
            if (arg.EventRecord != null)
            {
                // GetPropertyValues, used by both helpers, exists on EventLogRecord and not on the
                // base EventRecord.
                var eventInstance = arg.EventRecord as EventLogRecord;
                if (eventInstance == null)
                {
                    Cdf.Trace.TraceMsg("ISessionMetrics: Event is not an EventLogRecord");
                    return;
                }
                switch (arg.EventRecord.Id)
                {
                    case Constants.desktopReadyEventID:
                        {
                            try
                            {
                                // With the toggle off, the record is traced and dropped; it is not
                                // kept for later.
                                if (IsFeatureEnabled)
                                {
                                    uint sessionNumber;
                                    bool succeeded;
                                    // this takes time, GetPropertyValues GetSessionNumberFromEvent
                                    GetSessionNumberFromEvent(eventInstance, out sessionNumber, out succeeded);
                                    // On failure sessionNumber still holds uint.MaxValue
                                    // (4294967295), which is the number the failure trace prints.
                                    if (succeeded)
                                    {
                                        // FindSessionDetails reads the session's registry key and
                                        // resolves the SID, then the write scans the whole profile
                                        // under a lock, so this callback blocks for as long as the
                                        // scan takes. A null from FindSessionDetails makes the
                                        // write throw when it reads details.userSid, and the catch
                                        // below traces it.
                                        Cdf.Trace.TraceMsg("ISessionMetrics:  session number : {0}", sessionNumber);
                                        // based on session id get the user name and user sid and store in session and add to wmi
                                        // add to WMI
                                        ProfileLoadDataProvider.WriteProfileLoadDataToWMI(ProfileLoadMetricsUtils.FindSessionDetails(sessionNumber));
                                    }
                                    else
                                    {
                                        Cdf.Trace.TraceMsg("ISessionMetrics: ProfileLoad Data is not able to retrive for {0} session number", sessionNumber);
                                    }
                                }
                                else
                                {
                                    Cdf.Trace.TraceMsg("ISessionMetrics: feature toggle  {0}", IsFeatureEnabled);
                                }

                            }
                            catch (Exception Ex)
                            {
                                Cdf.Trace.TraceMsg("ISessionMetrics: Exception while retrieving the log properties: {0}", Ex.Message);
                            }
                            finally
                            {
                                eventInstance.Dispose();
                                arg.EventRecord.Dispose();
                            }
                            break;
                        }
                    // Both IDs share one path: the session id string from the record is
                    // upper-cased to match the keys that FindSessionDetails stores.
                    case Constants.logoffEventID:
                    case Constants.disconnectEventID:
                        {
                            try
                            {
                                if (IsFeatureEnabled)
                                {
                                    string sessionId;
                                    bool succeeded;
                                    GetSessionIdFromEvent(eventInstance, out sessionId, out succeeded);
                                    if (succeeded)
                                    {
                                        ProfileLoadDataProvider.RemoveSessionDetails(sessionId.ToUpper());
                                    }
                                }
                                else
                                {
                                    Cdf.Trace.TraceMsg("ISessionMetrics: feature toggle  {0}", IsFeatureEnabled);
                                }
                            }
                            catch (Exception Ex)
                            {
                                Cdf.Trace.TraceMsg("ISessionMetrics: Exception while retrieving the log properties: {0}", Ex.Message);
                            }
                            finally
                            {
                                eventInstance.Dispose();
                                arg.EventRecord.Dispose();
                            }
                            break;
                        }
                    // Records with any other ID are released without processing.
                    default:
                        {
                            eventInstance.Dispose();
                            arg.EventRecord.Dispose();
                            break;
                        }
                }
            }
            else
            {
                Cdf.Trace.TraceMsg("ISessionMetrics: Event instance was null, no processing performed");
            }
        }

        /// <summary>
        /// Takes the first four bytes of the record's binary EventData as the session number, in
        /// machine byte order; Windows is little-endian, so bytes 02 00 00 00 give 2. Exactly one
        /// binary value is required. A value that is not a byte array, or is shorter than four
        /// bytes, throws inside the try and leaves succeeded false.
        /// </summary>
        private static void GetSessionNumberFromEvent(EventLogRecord logRecord, out uint sessionNumber, out bool succeeded)
        {
            succeeded = false;
            // uint.MaxValue stays as the result whenever the number can't be read.
            sessionNumber = uint.MaxValue;
            var logPropEnum = new string[] { "Event/EventData/Binary" };
            System.Collections.Generic.IList<object> logEventProps = null;
            using (var selector = new EventLogPropertySelector(logPropEnum))
            {
                logEventProps = logRecord.GetPropertyValues(selector);
            }
            if (logEventProps.Count != 1)
            {
                Cdf.Trace.TraceMsg("ISessionMetrics: GetSessionNumberFromEvent found {0} event data entries instead of 1", logEventProps.Count);
                return;
            }
            try
            {
                byte[] bytes = (byte[])logEventProps[0];
                sessionNumber = BitConverter.ToUInt32(bytes, 0);

                succeeded = true;
            }
            catch (Exception e)
            {
                Cdf.Trace.TraceMsg("ISessionMetrics: GetSessionNumberFromEvent failed, error{0}\n", e);
            }
        }
        /// <summary>
        /// Takes the first Data string of the record as the session id. A record with one or three
        /// Data entries is accepted; any other count leaves sessionId empty and succeeded false. A
        /// first entry that is neither a string nor a string array makes the cast throw, which the
        /// caller's catch traces.
        /// </summary>
        private static void GetSessionIdFromEvent(EventLogRecord logRecord, out string sessionId, out bool succeeded)
        {
            succeeded = false;
            sessionId = "";
            var logPropEnum = new string[] { "Event/EventData/Data" };
            var selector = new EventLogPropertySelector(logPropEnum);
            var logEventProps = logRecord.GetPropertyValues(selector);
            selector.Dispose();
            // A single data string comes as a string, several as an array.
            var sessionIdInfo = logEventProps[0] as string[] ?? new string[] { (string)logEventProps[0] };
            if (sessionIdInfo.Length != 3 && sessionIdInfo.Length != 1)
            {
                Cdf.Trace.TraceMsg("ISessionMetrics: GetSessionIdFromEvent found {0} event data entries instead of 3 or 1", sessionIdInfo.Length);
                return;
            }
            else
            {
                sessionId = sessionIdInfo[0];
                succeeded = true;
            }
            return;
        }


        /// <summary>
        /// Turns a process-creation record into an Application log event. Explorer or IcaSt started
        /// under a user gives event 1002 with the creating account's SID. Userinit gives event 1001
        /// with the SID looked up from the target account. Both events carry the record's creation
        /// time in UTC.
        /// </summary>
        public static void HandleSecurityLogEvent(Object obj, EventRecordWrittenEventArgs arg)
        {
            if (arg.EventRecord != null)
            {
                Cdf.Trace.TraceMsg("ISessionMetrics: A new event received, processing the event");
                try
                {
                    // Get necessary properties from event log
                    EventLogRecord eventInstance = (arg.EventRecord as EventLogRecord);

                    // The shared selector returns values in xPathRefs order: index 0 is
                    // TargetUserName, 1 TargetDomainName, 4 NewProcessName and 5 SubjectUserSid.
                    var logEventProps = eventInstance.GetPropertyValues(Constants.logPropertyContext);
                    if (logEventProps == null)
                    {
                        Cdf.Trace.TraceMsg("LogEventProps is null, Could not extract required properties from log. Returning from Event Handler");
                        return;
                    }
                    var processName = logEventProps[4].ToString();
                    var parentSID = logEventProps[5].ToString();

                    // If explorer is launched by SYSTEM, skip (This is system launched instance of explorer, which will not come into picture for RDS sessions)
                    if (!(processName.Equals(Constants.windowsExplorerPath, StringComparison.InvariantCultureIgnoreCase) &&
                        parentSID.Equals(Constants.localSystemSID, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        // Example: explorer.exe with subject S-1-5-18 was skipped above, while
                        // explorer.exe with a user's SID reaches this point and is written as 1002
                        // with that SID.
                        Cdf.Trace.TraceMsg("ISessionMetrics: Extracting details from logs");

                        string userSid = "";
                        // Stays 0 when the process path matches none of the three, and then
                        // nothing is written.
                        int eventID = 0;
                        // Explorer.exe launched by user and user init is launched by user
                        if (processName.Equals(Constants.windowsExplorerPath, StringComparison.InvariantCultureIgnoreCase) ||
                            processName.Equals(Constants.icastProcessPath, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // For explorer and IcaSt, the account that created the process is the
                            // session user.
                            userSid = parentSID;
                            eventID = Constants.shellEventID;
                        }
                        else if (processName.Equals(Constants.userinitProcessPath, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Get SID from username from userinit draintype based events, to handle Load balancing scenario (active instance change case)
                            string userNameWithDomain = logEventProps[1].ToString() + @"\" + logEventProps[0].ToString();
                            // A failed lookup returns from the handler, so no 1001 event is
                            // written; the finally below still disposes the record.
                            try
                            {
                                userSid = ((SecurityIdentifier)new NTAccount(userNameWithDomain).Translate(typeof(SecurityIdentifier))).ToString();
                            }
                            catch (Exception e)
                            {
                                Cdf.Trace.TraceMsg("ISessionMetrics: Failed to lookup SID for user {0}, error\n{1}", userNameWithDomain,e);
                                return;
                            }
                            eventID = Constants.userinitEventID;
                        }

                        // Get time
                        // System generation uses culture specific formatting and we intended to format it depending on OS (as is)
                        // The time is converted to UTC and formatted once; this string is what
                        // gets written to the log.
                        string logTimeCreate = arg.EventRecord.TimeCreated.Value.ToUniversalTime().ToString(Constants.datePattern, Constants.ci);
                        Cdf.Trace.TraceMsg("ISessionMetrics: logTimeCreate is equal to {0}", logTimeCreate);

                        // Write to event log
                        if (eventID != 0)
                        {
                            // The event carries two insertion strings in this order: the user SID,
                            // then the time string shaped as MM-dd-yy HH:mm:ss.ffff.
                            using (EventLog eventLog = new EventLog(Constants.applicationEventLog))
                            {
                                Cdf.Trace.TraceMsg("ISessionMetrics: Writing event to application logs with Event ID: {0}", eventID);

                                // Event ID and sources are registered during UPM startup
                                eventLog.Source = Constants.cpmEventLogSource;
                                // Ideally event should not be written directly to log file, but to WMI space which can poll this data
                                eventLog.WriteEvent(new EventInstance(eventID, 0, EventLogEntryType.Information), // Event ID
                                                    userSid,
                                                    logTimeCreate);
                                eventLog.Dispose();
                            }
                        }
                        else
                        {
                            Cdf.Trace.TraceMsg("ISessionMetrics: Event ID is 0, skipping writing to application logs");
                        }
                    }
                    else
                    {
                        Cdf.Trace.TraceMsg("ISessionMetrics: Explorer.exe is launched by the SYSTEM and not relevant for RDS sessions");
                    }
                }
                catch (Exception Ex)
                {
                    // Failures in reading properties, reading TimeCreated or writing the event end
                    // here; the finally still disposes the record.
                    Cdf.Trace.TraceMsg("Exception while retrieving the log properties: {0}", Ex.Message);
                }
                finally
                {
                    // Dispose to release the EventLogRecord and related resources
                    arg.EventRecord.Dispose();
                }
            }
            else
            {
                Cdf.Trace.TraceMsg("ISessionMetrics: Event instance was null, no processing performed");
            }
        }
    }
}
