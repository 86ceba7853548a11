/*
 * Keeps a registry list of temporary files and folders under the current user's key, so anything
 * not deleted can be removed in a later run. Adding a file or creating a folder appends its path
 * to the TemporaryFiles or TemporaryFolders multi-string value. The remove methods drop an entry
 * only when deletion did not fail, and CleanupLeftOverFiles retries every listed path. Each value
 * is read whole, changed and written back, and it is deleted once its list is empty.
 * CreateTemporaryFileStream stays out of the registry because the operating system deletes its
 * file when the handle closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

using Microsoft.Win32;

using GaltaVan.Collections;
using GaltaVan.WinInterop.Kernel;
using Microsoft.Win32.SafeHandles;

namespace GaltaVan.Profiler
{
    internal static class TemporaryFileManager
    {
        private const string TemporaryFilesKey = @"Software\GaltaVan\MemProfiler4";

        public static void CleanupLeftOverFiles()
        {
            // The key is opened writable because the lists are rewritten. When the key does not
            // exist, nothing was ever registered and the method does nothing.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(TemporaryFilesKey, true))
            {
                if (key != null)
                {
                    // A missing value reads as an empty array, and the cast assumes the value was
                    // stored as a multi-string.
                    string[] files = (string[])key.GetValue("TemporaryFiles", new string[0]);

                    List<string> fileSet = new List<string>();

                    foreach (string file in files)
                    {
                        // Listed files that no longer exist are not carried over, so they drop out
                        // of the list. Only files whose deletion threw are kept for the next
                        // attempt.
                        if (File.Exists(file))
                        {
                            try
                            {
                                File.Delete(file);
                            }
                            catch
                            {
                                fileSet.Add(file);
                            }
                        }
                    }

                    // Example: three listed files, one already gone, one deleted and one locked,
                    // leave a value holding only the locked file. When nothing is left the value
                    // is removed, and false stops DeleteValue from throwing if it is absent.
                    if (fileSet.Count == 0)
                        key.DeleteValue("TemporaryFiles", false);
                    else
                        key.SetValue("TemporaryFiles", fileSet.ToArray());

                    string[] folders = (string[])key.GetValue("TemporaryFolders", new string[0]);

                    List<string> folderSet = new List<string>();

                    foreach (string folder in folders)
                    {
                        if (Directory.Exists(folder))
                        {
                            try
                            {
                                // This is a recursive delete. A folder whose delete throws stays
                                // listed, even if part of its contents was already removed.
                                Directory.Delete(folder, true);
                            }
                            catch
                            {
                                folderSet.Add(folder);
                            }
                        }
                    }

                    if (folderSet.Count == 0)
                        key.DeleteValue("TemporaryFolders", false);
                    else
                        key.SetValue("TemporaryFolders", folderSet.ToArray());
                }
            }
        }

        /// <summary>
        /// Adds temporary file.
        /// </summary>
        /// <param name="fileName">The file name.</param>
        public static void AddTemporaryFile(string fileName)
        {
            // CreateSubKey opens the key and creates it when missing. The path is appended without
            // a duplicate check, and the file itself is not created here.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(TemporaryFilesKey))
            {
                string[] previous = (string[])key.GetValue("TemporaryFiles", new string[0]);
                string[] newer = new string[previous.Length + 1];
                previous.CopyTo(newer, 0);
                newer[previous.Length] = fileName;
                key.SetValue("TemporaryFiles", newer);
            }
        }

        /// <summary>
        /// Removes a previously added temporary file.
        /// </summary>
        /// <param name="fileName">The file name.</param>
        /// <remarks>If the file cannot be deleted immediately, it will be deleted
        /// later if TemporaryFileManager.CleanupLeftOverFiles() is called.</remarks>
        public static void RemoveTemporaryFile(string fileName)
        {
            bool deleteFailed = false;

            // A file that does not exist counts as removed, so its entry is still dropped from the
            // list.
            if(File.Exists(fileName))
            {
                try
                {
                    File.Delete(fileName);
                }
                catch(Exception)
                {
                    deleteFailed = true;
                }
            }

            // When deletion failed, the entry stays registered, which is what lets
            // CleanupLeftOverFiles retry it later.
            if(!deleteFailed)
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(TemporaryFilesKey))
                {
                    string[] previous = (string[])key.GetValue("TemporaryFiles", new string[0]);
                    // ArrayUtilities.Remove takes the array by ref, so the length is checked again
                    // afterwards to choose between rewriting the value and deleting it.
                    if( previous.Length != 0 )
                        ArrayUtilities.Remove(ref previous, fileName);
                    if (previous.Length != 0)
                        key.SetValue("TemporaryFiles", previous);
                    else
                        key.DeleteValue("TemporaryFiles", false);
                }
            }
        }

        static internal string CreateTemporaryFolder(string basePath)
        {
            // The GUID makes the name unique within basePath. The folder exists before it is
            // registered, and its full path is what gets stored and returned.
            DirectoryInfo tempDir = Directory.CreateDirectory(Path.Combine(basePath, "TFM." + Guid.NewGuid().ToString()));

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(TemporaryFilesKey))
            {
                string[] previous = (string[])key.GetValue("TemporaryFolders", new string[0]);
                string[] newer = new string[previous.Length + 1];
                previous.CopyTo(newer, 0);
                newer[previous.Length] = tempDir.FullName;
                key.SetValue("TemporaryFolders", newer);
            }

            return tempDir.FullName;
        }

        static internal string CreateTemporaryFolder()
        {
            return CreateTemporaryFolder(Path.GetTempPath());
        }

        static internal void RemoveTemporaryFolder(string folder)
        {
            bool deleteFailed = false;

            if (Directory.Exists(folder))
            {
                try
                {
                    // Same pattern as RemoveTemporaryFile: the registry entry is kept only if this
                    // recursive delete throws.
                    Directory.Delete(folder, true);
                }
                catch(Exception)
                {
                    deleteFailed = true;
                }
            }

            if (!deleteFailed)
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(TemporaryFilesKey))
                {
                    string[] previous = (string[])key.GetValue("TemporaryFolders", new string[0]);
                    if (previous.Length != 0)
                        ArrayUtilities.Remove(ref previous, folder);
                    if (previous.Length != 0)
                        key.SetValue("TemporaryFolders", previous);
                    else
                        key.DeleteValue("TemporaryFolders", false);
                }
            }
        }
        static internal Stream CreateTemporaryFileStream(out string filePath)
        {
            // filePath reports the random name chosen in the temporary folder. The file is never
            // registered, because the delete-on-close flag removes it once its handle is closed.
            string tempPath = Path.GetTempPath();
            string fileName = Path.GetRandomFileName();

            filePath = Path.Combine(tempPath, fileName);

            // Create the file. We're always on Vista or later, so we can use the
            // FILE_FLAG_DELETE_ON_CLOSE, so Windows handles deletion, even if the
            // process terminates unexpectedly.
            const int genericRead = unchecked((int)0x80000000);
            const int genericWrite = 0x40000000;
            // Other handles may open the file only for reading or deleting, and create-always
            // overwrites any existing file of that name.
            const int fileShareRead = 0x1;
            const int fileShareDelete = 0x4;
            const int createAlways = 2;
            const int fileFlagDeleteOnClose = 0x04000000;
            SafeFileHandle handle = UnsafeNativeMethods.CreateFile(
                filePath,
                genericRead | genericWrite,
                fileShareRead | fileShareDelete,
                IntPtr.Zero,
                createAlways,
                fileFlagDeleteOnClose,
                IntPtr.Zero);
            if (handle.IsInvalid)
                throw new IOException("Failed to create temporary file stream.");

            // The FileStream takes over the handle, so disposing the stream closes it and triggers
            // the deletion.
            return new FileStream(handle, FileAccess.ReadWrite);
        }

        static internal Stream CreateTemporaryFileStream()
        {
            string tempFilePath;
            // Overload for callers that do not need the path of the backing file.
            return CreateTemporaryFileStream(out tempFilePath);
        }
    }
}
