/*
 * Defines the data passed from the registry lookups through the profile scan to WMI.
 * FindSessionDetails turns a session number into its session key, user name and SID.
 * GetUserProfilePath turns that SID into the profile folder that ProfileScanner walks, and the
 * scan fills ProfileFileStatistics, with FileDetail and FolderDetail as the entries of its top-ten
 * lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using Citrix.Diagnostics;
using Microsoft.Win32;

namespace ISessionMetrics
{
    public class FileDetail
    {
        public string Path { get; set; } = string.Empty;

        public long Size { get; set; }
    }

    public class FolderDetail
    {
        public string Path { get; set; } = string.Empty;
        public long Size { get; set; }

        public int NumberOfFiles { get; set; }

        public int NumberOfFolders { get; set; }
    }


    public class ProfileFileStatistics
    {
        public UInt32 SessionId { get; set; }

        public long ProfileSizeByte { get; set; }

        public UInt64 TotalFileCount { get; set; }

        public UInt64 LargeFileCount { get; set; }

        public UInt64 TotalFolderCount { get; set; }

        public UInt64 LargeFolderCount { get; set; }

        /// <summary>
        /// Null until ScanFolder assigns the sorted top-ten list at the end of its walk; the same
        /// holds for the folder list below.
        /// </summary>
        public IList<FileDetail> TopTenLargeFiles { get; set; }

        public IList<FolderDetail> TopTenLargeFolders { get; set; }

        /// <summary>
        /// Created up front so that ScanFolder can add temp-folder counts and sizes to it directly.
        /// </summary>
        public FolderDetail TempFolder { get; set; } = new FolderDetail();
    }

    /// <summary>
    /// The session and its user, as the registry holds them when the desktop is ready.
    /// </summary>
    public class LogonSessionDetails
    {
        /// <summary>
        /// The number names the registry subkey, while sessionId is the upper-cased key string that
        /// ProfileLoadData stores entries under.
        /// </summary>
        public uint sessionNumber { get; set; }

        public string sessionId { get; set; }

        public string userName { get; set; }

        public string userSid { get; set; }
    }

    public static class ProfileLoadMetricsUtils
    {
        /// <summary>
        /// Reads the session's key and user from HKLM; null when the session has no key.
        /// </summary>
        public static LogonSessionDetails FindSessionDetails(uint sessionNumber)
        {
            // On a 64-bit OS the 64-bit hive is read, even from a 32-bit process.
            RegistryView regView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, regView))
            using (RegistryKey sessionKey = baseKey.OpenSubKey(Constants.sessionsKeyName + @"\" + sessionNumber))
            {
                if (sessionKey == null)
                {
                    Cdf.Trace.TraceMsg("ISessionMetrics: No registry key for session number {0}", sessionNumber);
                    return null;
                }
                string userName = (string)sessionKey.GetValue("UserName");
                // Without a Domain value the name becomes a backslash followed by the user name.
                // If Translate can't map the name, it throws out of this method, and the
                // desktop-ready handler catches it.
                string userNameWithDomain = (string)sessionKey.GetValue("Domain") + @"\" + userName;
                return new LogonSessionDetails
                {
                    sessionNumber = sessionNumber,
                    // Upper-cased, as the logoff and disconnect handler looks it up.
                    sessionId = ((string)sessionKey.GetValue("SessionKey")).ToUpper(),
                    userName = userName,
                    userSid = ((SecurityIdentifier)new NTAccount(userNameWithDomain).Translate(typeof(SecurityIdentifier))).ToString()
                };
            }
        }

        /// <summary>
        /// The user's profile folder from the profile list; null when the user has none.
        /// </summary>
        public static string GetUserProfilePath(string userSid)
        {
            // Registry.LocalMachine uses the process's default registry view, unlike the explicit
            // view chosen in FindSessionDetails.
            using (RegistryKey profileKey = Registry.LocalMachine.OpenSubKey(Constants.userProfilePathKey + @"\" + userSid))
            {
                string profilePath = (string)profileKey?.GetValue("ProfileImagePath");
                // Environment variables in the stored path are expanded: %SystemDrive%\Users\a
                // becomes C:\Users\a when SystemDrive is C:.
                return profilePath == null ? null : Environment.ExpandEnvironmentVariables(profilePath);
            }
        }
    }
}
