using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

using GaltaVan.WinInterop.Kernel;

namespace GaltaVan.Diagnostics
{
    /// <summary>
    /// A process identified by its id, as the profiler sees it.
    /// </summary>
    public sealed class ProcessInfo : IDisposable
    {
        private const int ThreadSuspendResume = 0x0002;

        private ProcessInfo(Process process)
        {
            Process = process;
            Id = process.Id;
            ProcessName = GetProcessName(process);
        }

        public static ProcessInfo FromProcessId(int processId)
        {
            return new ProcessInfo(Process.GetProcessById(processId));
        }

        internal static ProcessInfo FromProcess(Process process)
        {
            return new ProcessInfo(process);
        }

        public int Id { get; }

        /// <summary>
        /// The executable's file name with its extension, e.g. "iisexpress.exe".
        /// </summary>
        public string ProcessName { get; }

        internal Process Process { get; }

        public bool HasExited
        {
            get
            {
                try
                {
                    return Process.HasExited;
                }
                catch (InvalidOperationException)
                {
                    return true;
                }
            }
        }

        public void ResumePrimaryThread()
        {
            if (!TryResumePrimaryThread())
                throw new InvalidOperationException("Failed to resume the primary thread of process " + Id + ".");
        }

        /// <summary>
        /// Resumes the thread that was started first, which is the primary thread of a process
        /// created suspended.
        /// </summary>
        public bool TryResumePrimaryThread()
        {
            try
            {
                ProcessThread primary = Process.Threads.Cast<ProcessThread>().OrderBy(t => t.StartTime).FirstOrDefault();
                if (primary == null)
                    return false;

                IntPtr hThread = UnsafeNativeMethods.OpenThread(ThreadSuspendResume, false, primary.Id);
                if (hThread == IntPtr.Zero)
                    return false;
                try
                {
                    return UnsafeNativeMethods.ResumeThread(hThread) != -1;
                }
                finally
                {
                    UnsafeNativeMethods.CloseHandle(hThread);
                }
            }
            catch (Exception ex)
            {
                if (ExceptionManager.IsFatalException(ex))
                    throw;
                return false;
            }
        }

        public void Dispose()
        {
            Process.Dispose();
        }

        private static string GetProcessName(Process process)
        {
            try
            {
                return Path.GetFileName(process.MainModule.FileName);
            }
            catch (Exception ex) when (!ExceptionManager.IsFatalException(ex))
            {
                try
                {
                    return process.ProcessName + ".exe";
                }
                catch (InvalidOperationException)
                {
                    // The process has already exited.
                    return "";
                }
            }
        }
    }
}
