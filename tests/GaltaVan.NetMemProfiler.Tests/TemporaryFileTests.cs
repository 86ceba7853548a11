/*
 * Checks that TemporaryFileManager records temporary files and folders in the current user's
 * registry and drops the entries again, reading the recorded lists straight from the key after
 * each call. Cleanup of left-over files must delete both the file and its entry, and removing a
 * folder or file must leave no entry behind.
 */
using System.IO;

using GaltaVan.Profiler;
using Microsoft.Win32;
using Xunit;

namespace GaltaVan.NetMemProfiler.Tests
{
    public class TemporaryFileTests
    {
        /// <summary>
        /// A missing key or value gives an empty array, so the Empty and DoesNotContain checks also
        /// pass when nothing was ever written.
        /// </summary>
        private static string[] Recorded(string valueName)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\GaltaVan\MemProfiler4"))
                return (string[])key?.GetValue(valueName) ?? new string[0];
        }

        [Fact]
        public void FilesLeftByAnEarlierRunAreDeletedAtCleanup()
        {
            string file = Path.Combine(TestSupport.CreateFolder(), "left.tmp");
            File.WriteAllText(file, "left over");
            TemporaryFileManager.AddTemporaryFile(file);
            Assert.Contains(file, Recorded("TemporaryFiles"));

            TemporaryFileManager.CleanupLeftOverFiles();

            Assert.False(File.Exists(file));
            Assert.Empty(Recorded("TemporaryFiles"));
        }

        [Fact]
        public void RemovedFoldersAndFilesLeaveNoEntries()
        {
            string folder = TemporaryFileManager.CreateTemporaryFolder(TestSupport.CreateFolder());
            Assert.True(Directory.Exists(folder));
            Assert.Contains(folder, Recorded("TemporaryFolders"));

            TemporaryFileManager.RemoveTemporaryFolder(folder);

            Assert.False(Directory.Exists(folder));
            Assert.DoesNotContain(folder, Recorded("TemporaryFolders"));

            // This file is never created on disk, so removal must clear the entry even when there
            // is nothing to delete.
            string gone = Path.Combine(TestSupport.CreateFolder(), "gone.tmp");
            TemporaryFileManager.AddTemporaryFile(gone);
            TemporaryFileManager.RemoveTemporaryFile(gone);
            Assert.DoesNotContain(gone, Recorded("TemporaryFiles"));
        }
    }
}
