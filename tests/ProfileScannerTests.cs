/*
 * Checks ProfileScanner.ScanProfile against small profile trees built in a temporary folder. xUnit
 * makes a new instance, and so a new folder, for each test, and calls Dispose afterwards, which
 * deletes the tree. Files get their lengths from SetLength and hold no written data. Each test
 * compares the returned statistics with figures worked out from the files it made.
 */
using System;
using System.IO;
using System.Linq;
using ISessionMetrics;
using Xunit;

namespace ISessionMetrics.Tests
{
    public class ProfileScannerTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps the folders of separate instances apart.
        /// </summary>
        private readonly string profile = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "profile." + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(profile, true);
        }

        /// <summary>
        /// Writes a file of the given length; long ones stay sparse.
        /// </summary>
        private void MakeFile(string relativePath, long length)
        {
            string path = Path.Combine(profile, relativePath);
            // Creates the parent folders that the relative path names.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream file = File.Create(path))
            {
                file.SetLength(length);
            }
        }

        [Fact]
        public void ScanProfile_CountsSizesAndTempFigures()
        {
            // 10 + 5 + 7 = 22 bytes in 3 files; Temp holds 5 + 7 = 12 bytes in 2 files, one of
            // them under {sub}.
            MakeFile("ntuser.dat", 10);
            MakeFile(Path.Combine("AppData", "Local", "Temp", "a.tmp"), 5);
            MakeFile(Path.Combine("AppData", "Local", "Temp", "{sub}", "b.tmp"), 7);

            ProfileFileStatistics statistics = ProfileScanner.ScanProfile(profile, 4);

            Assert.Equal(4u, statistics.SessionId);
            Assert.Equal(3ul, statistics.TotalFileCount);
            Assert.Equal(22, statistics.ProfileSizeByte);
            Assert.Equal(0ul, statistics.LargeFileCount);
            Assert.Equal(0ul, statistics.LargeFolderCount);
            Assert.Equal(2, statistics.TempFolder.NumberOfFiles);
            Assert.Equal(12, statistics.TempFolder.Size);
            // The folders are AppData, Local, Temp and {sub}, four in all, so the profile root is
            // not counted; {sub} is the one folder under Temp.
            Assert.Equal(4ul, statistics.TotalFolderCount);
            Assert.Equal(1, statistics.TempFolder.NumberOfFolders);
        }

        [Fact]
        public void ScanProfile_LargeMeansStrictlyGreaterThanTheThreshold()
        {
            // A file of exactly the threshold is not large, so only over/b counts; the exact and
            // over folders each hold two files, and only one folder is expected to count as large.
            MakeFile(Path.Combine("exact", "a"), Constants.LARGE_FILE_THRESHOLD);
            MakeFile(Path.Combine("exact", "b"), Constants.LARGE_FILE_THRESHOLD);
            MakeFile(Path.Combine("over", "a"), Constants.LARGE_FILE_THRESHOLD);
            MakeFile(Path.Combine("over", "b"), Constants.LARGE_FILE_THRESHOLD + 1);

            ProfileFileStatistics statistics = ProfileScanner.ScanProfile(profile, 1);

            Assert.Equal(1ul, statistics.LargeFileCount);
            Assert.Equal(1ul, statistics.LargeFolderCount);
        }

        [Fact]
        public void ScanProfile_KeepsTheTenLargestFilesAndFoldersLargestFirst()
        {
            for (int size = 1; size <= 12; size++)
            {
                // Folders folder1 to folder12 each hold one file of the loop's size in bytes, so
                // every folder is as large as its file.
                MakeFile(Path.Combine("folder" + size, "file"), size);
            }

            ProfileFileStatistics statistics = ProfileScanner.ScanProfile(profile, 1);

            // Range(3, 10) gives 3 to 12, reversed to 12 down to 3: the ten largest of sizes 1 to
            // 12, with 1 and 2 left out.
            long[] largest = Enumerable.Range(3, 10).Reverse().Select(size => (long)size).ToArray();
            Assert.Equal(largest, statistics.TopTenLargeFiles.Select(file => file.Size));
            Assert.Equal(largest, statistics.TopTenLargeFolders.Select(folder => folder.Size));
            // The paths are full paths, built on the profile folder.
            Assert.Equal(Path.Combine(profile, "folder12", "file"), statistics.TopTenLargeFiles[0].Path);
        }
    }
}
