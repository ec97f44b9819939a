/*
 * Holds the literals that link the collector's parts: XPath paths for event properties, log and
 * source names, the event IDs it reads and writes, registry paths, size thresholds and the event
 * and WMI query strings. Some static readonly fields are built from earlier ones when the type
 * initializes, so their order in the file matters. The process paths come from environment
 * variables, read once per process.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;

using Citrix.Diagnostics;

namespace ISessionMetrics
{
    static public class Constants
    {
        public const String targetUserNamePath = "Event/EventData/Data[@Name=\"TargetUserName\"]";
        public const String targetDomainNamePath = "Event/EventData/Data[@Name=\"TargetDomainName\"]";
        public const String subjectUserNamePath = "Event/EventData/Data[@Name=\"SubjectUserName\"]";
        public const String subjectDomainNamePath = "Event/EventData/Data[@Name=\"SubjectDomainName\"]";
        public const String processNamePath = "Event/EventData/Data[@Name=\"NewProcessName\"]";
        public const String subjectSIDPath = "Event/EventData/Data[@Name=\"SubjectUserSid\"]";

        /// <summary>
        /// Well-known SID of LocalSystem; HandleSecurityLogEvent ignores explorer started under it.
        /// </summary>
        public const String localSystemSID = "S-1-5-18";

        public const String applicationEventLog = "Application";
        public const String securityEventLog = "Security";
        public const String cpmEventLogSource = "Citrix Profile Management";

        /// <summary>
        /// 1000 is read as desktop ready, 1001 and 1002 are written for userinit and shell starts,
        /// 1003 is written once at startup, and 1030 and 1049 are read as logoff and disconnect.
        /// </summary>
        public const Int32 desktopReadyEventID = 1000;
        public const Int32 userinitEventID = 1001;
        public const Int32 shellEventID = 1002;
        public const Int32 IsessionStartEventID = 1003;
        public const Int32 disconnectEventID = 1049;
        public const Int32  logoffEventID = 1030;

        public const Int32 MAX_PATH = 1024;

        /// <summary>
        /// ProfileScanner compares with strict greater-than, so a file of exactly 52428800 bytes is
        /// not counted as large; the folder threshold works the same way.
        /// </summary>
        public const Int64 LARGE_FILE_THRESHOLD = 52428800; // 50MB
        public const Int64 LARGE_FOLDER_THRESHOLD = 104857600; // 100MB

        /// <summary>
        /// Applied with InvariantCulture to the UTC creation time: two-digit month, day and year, a
        /// 24-hour clock and four fractional-second digits.
        /// </summary>
        public const string datePattern = "MM-dd-yy HH:mm:ss.ffff";

        /// <summary>
        /// Relative to HKLM; FindSessionDetails appends the session number as the subkey name, and
        /// GetUserProfilePath appends a SID to the next path.
        /// </summary>
        public const string sessionsKeyName = @"Software\Citrix\ICA\Session";
        public const string userProfilePathKey = @"Software\Microsoft\Windows NT\CurrentVersion\ProfileList";
        public const string FEATURE_TOGGLE_REGISTRY = @"SOFTWARE\Citrix\VirtualDesktopAgent\UpmFeatureToggle";
        /// <summary>
        /// WQL for WMI registry change events on the single feature-toggle value under HKLM; the
        /// backslashes are doubled because WQL strings escape with backslash.
        /// </summary>
        public const string featureToggleQuery = @"SELECT * FROM RegistryValueChangeEvent " +
                @" WHERE Hive = 'HKEY_LOCAL_MACHINE'" +
                @"AND KeyPath = 'SOFTWARE\\Citrix\\VirtualDesktopAgent\\UpmFeatureToggle' " +
                @"AND ValueName='ProfileLoadDataCollection'";
        public const string filterHeader = "*[EventData[Data[@Name = 'NewProcessName'] = ";
        public const string cdsHeader = "*[System/Provider/@Name = 'Citrix Desktop Service'";

        // Read the location of important process from environment variable
        // This will help to support changing install location
        // Note: Do not use these paths without verifying the existence of the file using File.Exists()
        static public readonly String windowsExplorerPath = System.Environment.GetEnvironmentVariable("windir") + @"\explorer.exe";
        /// <summary>
        /// On a 64-bit OS, IcaSt.exe is looked up under the x86 Program Files folder.
        /// </summary>
        static public readonly String icastProcessPath = (System.Environment.Is64BitOperatingSystem ? System.Environment.GetEnvironmentVariable("ProgramFiles(x86)") :
                                                            System.Environment.GetEnvironmentVariable("ProgramFiles")) + @"\Citrix\HDX\bin\IcaSt.exe";
        static public readonly String userinitProcessPath = System.Environment.SystemDirectory + @"\userinit.exe";

        /// <summary>
        /// Static initializers run in textual order, so the three paths above must stay declared
        /// before this query; it matches Security event 4688 when NewProcessName equals one of
        /// them.
        /// </summary>
        static public readonly string processFilterQuery = "*[System/EventID=4688]" +
                                                    "and (" +
                                                         "*[EventData[Data[@Name = 'NewProcessName'] = '" + icastProcessPath + "']]" +
                                                         " or" +
                                                         "*[EventData[Data[@Name = 'NewProcessName'] = '" + windowsExplorerPath + "']]" +
                                                         " or" +
                                                         "*[EventData[Data[@Name = 'NewProcessName'] = '" + userinitProcessPath + "']]" +
                                                        ") ";

        /// <summary>
        /// Built from cdsHeader and the ID constants: desktop-service events with the logoff or
        /// disconnect ID, or events from the profile-management source with the desktop-ready ID.
        /// </summary>
        static public readonly string logonOrLogoffOrDisconnectQuery = cdsHeader + "and System/EventID=" + logoffEventID + "]" +
                                                                        " or " +  cdsHeader + " and System/EventID=" + disconnectEventID + "]" +
                                                                        " or *[System/Provider/@Name = '" + cpmEventLogSource + "']" +
                                                                        " and *[System/EventID=" + desktopReadyEventID + "]";

        /// <summary>
        /// The selector returns values in this order, and HandleSecurityLogEvent reads them by
        /// position (0 user name, 1 domain, 4 process name, 5 subject SID), so reordering this
        /// array breaks that handler.
        /// </summary>
        static public readonly string[] xPathRefs = {targetUserNamePath,
                                                    targetDomainNamePath,
                                                    subjectUserNamePath,
                                                    subjectDomainNamePath,
                                                    processNamePath,
                                                    subjectSIDPath
                                                };

        static public readonly IEnumerable<string> xPathEnum = xPathRefs;
        /// <summary>
        /// One selector, built at type initialization after xPathRefs and shared by every call of
        /// the security event handler.
        /// </summary>
        static public readonly EventLogPropertySelector logPropertyContext = new EventLogPropertySelector(xPathEnum);

        static public readonly CultureInfo ci = CultureInfo.InvariantCulture;
    }
}
