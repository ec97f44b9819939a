using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ISessionMetrics
{
    public class ProfileScanner
    {
        // Scans the profile folder to gather statistics about files and folders.
        public static ProfileFileStatistics ScanProfile(string profilePath, uint sessionId)
        {

            // Initialize the statistics object and scan the profile folder
            ProfileFileStatistics profileFileStats = new ProfileFileStatistics();
            profileFileStats.SessionId = sessionId;

            // Scan the profile folder
            ScanFolder(profilePath, profileFileStats);

            Cdf.Trace.TraceMsg(   $"LargeFileCount: {profileFileStats.LargeFileCount}, " +
                    $" TotalFileCount: {profileFileStats.TotalFileCount}," +
                    $" LargeFolderCount: {profileFileStats.LargeFolderCount}," +
                    $" TotalFolderCount: {profileFileStats.TotalFolderCount}," +
                    $"\n" +
                    $" TempFolder: FileCount: {profileFileStats.TempFolder.NumberOfFiles}," +
                    $" TempFolder: FileSize: {profileFileStats.TempFolder.Size}," +
                    $" TempFolder: FolderCount: {profileFileStats.TempFolder.NumberOfFolders}");
            Cdf.Trace.TraceMsg("TopTenFiles: ");

            foreach (var file in profileFileStats.TopTenLargeFiles)
            {
                Cdf.Trace.TraceMsg($"    Path: {file.Path}, Size: {file.Size}");
            }
            Cdf.Trace.TraceMsg("TopTenFolders: ");
            foreach (var folder in profileFileStats.TopTenLargeFolders)
            {
               Cdf.Trace.TraceMsg($"    Path: {folder.Path}, Size: {folder.Size}");
            }
            return profileFileStats;
        }

        // Adds an item to the top N sorted list.
        public static void AddToTopList<T>(SortedSet<T> topList, T fileOrFolder, int topN = 10)
        {
            topList.Add(fileOrFolder);
            if (topList.Count > topN)
            {
                // Remove the smallest item if count exceeds top N
                topList.Remove(topList.Max);
            }
        }

        // Recursively scans the folder (iterative due to large Citrix profiles)
        public static void ScanFolder(string rootFolderPath, ProfileFileStatistics profileFileStats)
        {

            string tempFolderPath = Path.Combine(rootFolderPath, "Appdata", "Local", "Temp");
            profileFileStats.TempFolder.Path = tempFolderPath;

            Cdf.Trace.TraceMsg("Scanning " + rootFolderPath + ", TempFolderPath: " + tempFolderPath);

            // SortedSets to track top 10 largest files and folders
            SortedSet<FileDetail> topTenFilesList = new SortedSet<FileDetail>(Comparer<FileDetail>.Create((a, b) => b.Size != a.Size ? b.Size.CompareTo(a.Size) : string.CompareOrdinal(a.Path, b.Path)));
            SortedSet<FolderDetail> topTenFoldersList = new SortedSet<FolderDetail>(Comparer<FolderDetail>.Create((a, b) => b.Size != a.Size ? b.Size.CompareTo(a.Size) : string.CompareOrdinal(a.Path, b.Path)));

            // We go through folders iteratively because Citrix session logoff is expected to take no more than 60 seconds 
            // giving a limited time for the job
            Stack<string> folderStack = new Stack<string>();
            folderStack.Push(rootFolderPath);

            while (folderStack.Count > 0)
            {
                string folderPath = folderStack.Pop();

                // Find if folder inside the temp folder, for tracking temp stats
                bool isFolderInsideTemp = (string.Compare(folderPath, tempFolderPath, true) == 0) ||
                                          (folderPath.StartsWith(tempFolderPath + Path.DirectorySeparatorChar, true, null));
                try
                {

                    // ================ Scan files ================
                    var filePaths = Directory.GetFiles(folderPath);
                    
                    Int64 folderSize = 0, folderFileCount = filePaths.Length;
                    
                    foreach (var filePath in filePaths)
                    {
                        var fileInfo = new FileInfo(filePath);
                        if (!fileInfo.Exists)
                        {
                            // Deleted since the folder was listed: skipped, so that the subfolders are
                            // still scanned.
                            continue;
                        }
                        folderSize += fileInfo.Length;

                        // incrementing Large File Count
                        if (fileInfo.Length > Constants.LARGE_FILE_THRESHOLD)
                        {
                            profileFileStats.LargeFileCount++;
                        }

                        // Add Large files to the top list
                        AddToTopList(topTenFilesList, new FileDetail() { Path = filePath, Size = fileInfo.Length });
                    }

                    if (isFolderInsideTemp)
                    {
                        profileFileStats.TempFolder.NumberOfFiles += (int) folderFileCount;
                        profileFileStats.TempFolder.Size += folderSize;
                    }

                    // ================ Scan folders ================
                    profileFileStats.TotalFileCount += (UInt64)folderFileCount;
                    profileFileStats.ProfileSizeByte += folderSize;

                    // Subdirectories
                    var subdirectories = Directory.GetDirectories(folderPath);
                    Int32 subDirCount = subdirectories.Length;

                    if (isFolderInsideTemp)
                    {
                        profileFileStats.TempFolder.NumberOfFolders += subDirCount;
                    }

                    // Adds the subfolders only, so each folder below the root is counted once, by its
                    // parent.
                    profileFileStats.TotalFolderCount += (UInt64)subDirCount;

                    // Add Large folders to top list
                    AddToTopList(topTenFoldersList, new FolderDetail() { Path = folderPath, Size = folderSize, NumberOfFiles = (int) folderFileCount, NumberOfFolders = subDirCount });

                    // incrementing Large folders counts
                    if (folderSize > Constants.LARGE_FOLDER_THRESHOLD)
                    {
                        profileFileStats.LargeFolderCount++;
                    }

                    foreach (var subdirectory in subdirectories)
                    {
                        folderStack.Push(subdirectory);
                    }
                }
                catch (UnauthorizedAccessException e)
                {
                    Cdf.Trace.TraceErr("Error accessing folder " + folderPath + ": " + e.Message + ". Ignore this folder.");
                    
                }
                catch (Exception e)
                {
                    Cdf.Trace.TraceErr("Error scanning folder " + folderPath + ": " + e.Message + ". Ignore this folder.");
                }
            }

            // Convert sorted sets to list for output
            profileFileStats.TopTenLargeFiles = topTenFilesList.ToList();
            profileFileStats.TopTenLargeFolders = topTenFoldersList.ToList();
        }
    }
}
