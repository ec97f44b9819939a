using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using Citrix.Diagnostics;
using Microsoft.Win32;

namespace ISessionMetrics
{
    /// <summary>
    /// Path and size of one file in the top-ten list.
    /// </summary>
    public class FileDetail
    {
        public string Path { get; set; } = string.Empty;

        public long Size { get; set; }
    }

    /// <summary>
    /// Size counts only files directly in the folder, not its subfolders.
    /// </summary>
    public class FolderDetail
    {
        public string Path { get; set; } = string.Empty;
        public long Size { get; set; }

        public int NumberOfFiles { get; set; }

        public int NumberOfFolders { get; set; }
    }


    /// <summary>
    /// NumberOfFiles and NumberOfFolders in TempFolder are int, so very large temp trees can
    /// overflow them.
    /// </summary>
    public class ProfileFileStatistics
    {
        public UInt32 SessionId { get; set; }

        public long ProfileSizeByte { get; set; }

        public UInt64 TotalFileCount { get; set; }

        public UInt64 LargeFileCount { get; set; }

        public UInt64 TotalFolderCount { get; set; }

        public UInt64 LargeFolderCount { get; set; }

        public IList<FileDetail> TopTenLargeFiles { get; set; }

        public IList<FolderDetail> TopTenLargeFolders { get; set; }

        public FolderDetail TempFolder { get; set; } = new FolderDetail();
    }
}
