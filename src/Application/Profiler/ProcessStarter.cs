using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

using Microsoft.Win32;

using GaltaVan.Diagnostics;
using GaltaVan.Threading;

namespace GaltaVan.Profiler
{
    public enum ProcessType
    {
        CSharp,
        Browser
    }

    public enum ProcessClassification
    {
        Application,
        WebServerProcess,
        WorkerProcess
    }

    /// <summary>
    /// Launches processes for a session in its own way, e.g. under a debugger.
    /// </summary>
    public abstract class CustomProcessStarter
    {
        /// <summary>
        /// Launches a prepared start whose environment must also hold every variable in
        /// profilerEnvironment; returns the started process.
        /// </summary>
        public abstract ProcessInfo StartProcess(ProcessStartInfo startInfo, StringDictionary profilerEnvironment);
    }

    public interface IProcessStarterFactory
    {
        ProcessStarter Create(ProfileProcessStartInfo startInfo);
    }

    public class StandardProcessStarterFactory : IProcessStarterFactory
    {
        public virtual ProcessStarter Create(ProfileProcessStartInfo startInfo)
        {
            return new StandardProcessStarter(startInfo);
        }
    }

    /// <summary>
    /// One start of a process for a session: hands out the profiler environment and records the
    /// process that was started.
    /// </summary>
    public sealed class StartProcessContext : IDisposable
    {
        private static readonly ILogger dbgLogger = LoggerManager.GetLogger("GaltaVan.Profiler.StartProcessContext");

        private readonly ProcessStarter starter;
        private readonly bool reportFailure;
        private bool started;
        private bool aborted;

        internal StartProcessContext(ProcessStarter starter, bool reportFailure)
        {
            this.starter = starter;
            this.reportFailure = reportFailure;
        }

        public StringDictionary GetProfilerEnvironment()
        {
            return starter.Session.GetProfilerEnvironment(starter.StartInfo);
        }

        /// <summary>
        /// Adds the started process to the session; null means no process could be found.
        /// </summary>
        public void NotifyStarted(ProcessInfo processInfo)
        {
            NotifyStarted(processInfo, ProcessType.CSharp);
        }

        internal void NotifyStarted(ProcessInfo processInfo, ProcessType processType)
        {
            if (processInfo == null)
                return;
            started = true;
            starter.Session.AddProfiledProcess(processInfo, starter.ClassifyProcess(processInfo, processInfo), processType);
        }

        /// <summary>
        /// The start was given up on purpose; it is not reported as a failure.
        /// </summary>
        public void Abort()
        {
            aborted = true;
        }

        public void Dispose()
        {
            if (reportFailure && !started && !aborted)
                dbgLogger.Warn("No process was started for '" + starter.StartInfo.ProfilingName + "'.");
        }
    }

    /// <summary>
    /// A StringDictionary that keeps the case of its keys (a plain one lower-cases them), so that
    /// variable names are written back to environment blocks as they were given. Keys still
    /// compare without case, as Windows compares variable names.
    /// </summary>
    internal sealed class EnvironmentDictionary : StringDictionary
    {
        private readonly Hashtable entries = new Hashtable(StringComparer.OrdinalIgnoreCase);

        public override string this[string key]
        {
            get { return (string)entries[key]; }
            set { entries[key] = value; }
        }

        public override ICollection Keys => entries.Keys;
        public override ICollection Values => entries.Values;
        public override int Count => entries.Count;
        public override void Add(string key, string value) => entries.Add(key, value);
        public override bool ContainsKey(string key) => entries.ContainsKey(key);
        public override bool ContainsValue(string value) => entries.ContainsValue(value);
        public override void Remove(string key) => entries.Remove(key);
        public override void Clear() => entries.Clear();
        public override IEnumerator GetEnumerator() => entries.GetEnumerator();
        public override void CopyTo(Array array, int index) => entries.CopyTo(array, index);
    }

    /// <summary>
    /// Starts what a start info describes, with the session's profiler environment.
    /// </summary>
    public abstract class ProcessStarter
    {
        /// <summary>
        /// Processes that serve web requests, compared with ProcessInfo.ProcessName.
        /// </summary>
        private static readonly string[] WebServerProcessNames =
            { "iisexpress.exe", "iisexpresstray.exe", "w3wp.exe", "WebDev.WebServer20.exe", "WebDev.WebServer40.exe" };

        private static readonly ILogger dbgLogger = LoggerManager.GetLogger("GaltaVan.Profiler.ProcessStarter");

        protected ProcessStarter(ProfileProcessStartInfo startInfo)
        {
            StartInfo = startInfo;
        }

        public ProfileProcessStartInfo StartInfo { get; }

        /// <summary>
        /// The session's custom starter, or null to start processes directly.
        /// </summary>
        public CustomProcessStarter CustomStarter { get; private set; }

        internal ActiveSession Session { get; private set; }

        internal Task StartAsync(ActiveSession session, CustomProcessStarter customStarter, OpInfoToken opInfo)
        {
            Session = session;
            CustomStarter = customStarter;
            return StartProcessAsync(false, opInfo);
        }

        protected abstract Task StartProcessAsync(bool resourceTrackerEnabled, OpInfoToken opInfo);

        protected StartProcessContext BeginStartProcess(bool reportFailure)
        {
            return new StartProcessContext(this, reportFailure);
        }

        /// <summary>
        /// Splits a "NAME=value\0NAME=value\0\0" block; null or empty gives an empty dictionary.
        /// </summary>
        public static StringDictionary SplitEnvironmentString(string environment)
        {
            StringDictionary result = new EnvironmentDictionary();
            foreach (string entry in (environment ?? "").Split('\0'))
            {
                // A name may itself start with '=' (e.g. "=C:=C:\"), so the separator is searched
                // from the second character.
                int separator = entry.IndexOf('=', 1 < entry.Length ? 1 : 0);
                if (separator > 0)
                    result[entry.Substring(0, separator)] = entry.Substring(separator + 1);
            }
            return result;
        }

        public static string BuildEnvironmentString(StringDictionary environment)
        {
            StringBuilder block = new StringBuilder();
            foreach (string key in environment.Keys.Cast<string>().OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
                block.Append(key).Append('=').Append(environment[key]).Append('\0');
            return block.Append('\0').ToString();
        }

        /// <summary>
        /// Starts the process with the context's profiler environment (through the custom starter
        /// when there is one) and reports it to the context.
        /// </summary>
        protected ProcessInfo StartProcessFromStartInfo(ProcessStartInfo startInfo, ProcessType processType, StartProcessContext context)
        {
            StringDictionary profilerEnvironment = context.GetProfilerEnvironment();
            ProcessInfo processInfo;
            try
            {
                if (CustomStarter != null)
                {
                    processInfo = CustomStarter.StartProcess(startInfo, profilerEnvironment);
                }
                else
                {
                    if (!startInfo.UseShellExecute)
                    {
                        foreach (string key in profilerEnvironment.Keys)
                            startInfo.EnvironmentVariables[key] = profilerEnvironment[key];
                    }
                    Process process = Process.Start(startInfo);
                    processInfo = process != null ? ProcessInfo.FromProcess(process) : null;
                }
            }
            catch (Exception ex) when (!(ex is ProfilerException) && !ExceptionManager.IsFatalException(ex))
            {
                throw new ProfilerException("Failed to start '" + startInfo.FileName + "'.", ex);
            }

            context.NotifyStarted(processInfo, processType);
            return processInfo;
        }

        /// <summary>
        /// Opens the address in the browser; with profileBrowser the browser itself is profiled.
        /// </summary>
        protected void LaunchIE(string url, bool profileBrowser, StartProcessContext context)
        {
            if (profileBrowser)
            {
                ProcessStartInfo browser = new ProcessStartInfo(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Internet Explorer", "iexplore.exe"), url);
                browser.UseShellExecute = false;
                StartProcessFromStartInfo(browser, ProcessType.Browser, context);
            }
            else
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
        }

        /// <summary>
        /// Loads the profiler callback into a process that was created suspended. The callback is
        /// the native profiler engine, which this build does not hold, so nothing can be loaded and
        /// the caller reports that the profiler could not be initialized.
        /// </summary>
        protected bool InjectCallback(ProcessInfo processInfo, StringDictionary environment)
        {
            dbgLogger.Warn("No native profiler callback to load into process " + processInfo.Id + ".");
            return false;
        }

        protected virtual ProcessClassification GetProcessClassification(ProcessInfo processInfo, ProcessInfo startedProcessInfo)
        {
            return WebServerProcessNames.Contains(processInfo.ProcessName, StringComparer.OrdinalIgnoreCase)
                ? ProcessClassification.WebServerProcess : ProcessClassification.Application;
        }

        internal ProcessClassification ClassifyProcess(ProcessInfo processInfo, ProcessInfo startedProcessInfo)
        {
            return GetProcessClassification(processInfo, startedProcessInfo);
        }
    }

    /// <summary>
    /// Launches the start info's program with the command line its type carries, then opens its
    /// request address when it has one.
    /// </summary>
    public class StandardProcessStarter : ProcessStarter
    {
        /// <summary>
        /// The services that start IIS's worker processes.
        /// </summary>
        private static readonly string[] IisServices = { "W3SVC", "WAS" };

        public StandardProcessStarter(ProfileProcessStartInfo startInfo)
            : base(startInfo)
        {
        }

        protected override Task StartProcessAsync(bool resourceTrackerEnabled, OpInfoToken opInfo)
        {
            ProfileProcessStartInfo info = StartInfo;
            // Test runners, IIS and the compute emulator start the profiled processes themselves;
            // those connect to the session.
            bool reportFailure = info.ProfilingType != ProfilingType.TestRunner
                && info.ProfilingType != ProfilingType.WebClient && info.ProfilingType != ProfilingType.AzureComputeEmulator;
            using (StartProcessContext context = BeginStartProcess(reportFailure))
            {
                ProcessStartInfo start = CreateProcessStartInfo(info);
                if (start != null)
                    StartProcessFromStartInfo(start, ProcessType.CSharp, context);
                else if (info.ProfilingType == ProfilingType.WebApplication)
                    LaunchIE(info.ProgramPath, true, context);
                else if (info.ProfilingType == ProfilingType.Silverlight)
                    LaunchIE(info.SilverlightStartType == SilverlightStartType.DynamicHtml ? WriteTestPage(info.ProgramPath) : info.RequestUrl, true, context);
                else if (info.ProfilingType == ProfilingType.WinStoreApp)
                    LaunchWinStoreApp(info.WinStoreApp, context);
                else if (info.ProfilingType == ProfilingType.AzureComputeEmulator)
                    StartComputeEmulator((AzureComputeEmulatorStartInfo)info, context);
                else if (info.ProfilingType == ProfilingType.WebClient)
                    RestartIis(context);
                else
                    context.Abort();

                if (info.ConnectStartInfo != null)
                    Process.Start(info.ConnectStartInfo);
                // A Silverlight page has been opened in the profiled browser above.
                if (!string.IsNullOrEmpty(info.RequestUrl) && info.ProfilingType != ProfilingType.Silverlight)
                    LaunchIE(info.RequestUrl, false, context);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Writes a page that hosts the Silverlight package beside it, named after it as Visual
        /// Studio names its test page; returns the page's path.
        /// </summary>
        private static string WriteTestPage(string xapPath)
        {
            string page = Path.Combine(Path.GetDirectoryName(xapPath), Path.GetFileNameWithoutExtension(xapPath) + "TestPage.html");
            string xapName = WebUtility.HtmlEncode(Path.GetFileName(xapPath));
            File.WriteAllText(page, "<!DOCTYPE html>\n<html>\n<head><title>" + xapName + "</title></head>\n<body style=\"margin:0\">\n"
                + "<object data=\"data:application/x-silverlight-2,\" type=\"application/x-silverlight-2\" width=\"100%\" height=\"100%\">\n"
                + "<param name=\"source\" value=\"" + xapName + "\" />\n</object>\n</body>\n</html>\n");
            return page;
        }

        /// <summary>
        /// Enables debugging of the app's package with the profiler environment, which the process
        /// that the activation starts gets, activates the app, then disables debugging again.
        /// </summary>
        private void LaunchWinStoreApp(WinStoreApp app, StartProcessContext context)
        {
            IPackageDebugSettings debugSettings = (IPackageDebugSettings)new PackageDebugSettings();
            IntPtr environment = Marshal.StringToHGlobalUni(BuildEnvironmentString(context.GetProfilerEnvironment()));
            try
            {
                debugSettings.EnableDebugging(app.PackageFullName, null, environment);
                try
                {
                    int processId;
                    ((IApplicationActivationManager)new ApplicationActivationManager()).ActivateApplication(
                        app.PackageFamilyName + "!" + app.ApplicationId, null, 0, out processId);
                    context.NotifyStarted(ProcessInfo.FromProcessId(processId));
                }
                finally
                {
                    debugSettings.DisableDebugging(app.PackageFullName);
                }
            }
            catch (COMException ex)
            {
                throw new ProfilerException("Failed to launch Windows Store application '" + app.PackageName + "'.", ex);
            }
            finally
            {
                Marshal.FreeHGlobal(environment);
            }
        }

        /// <summary>
        /// Runs the cloud project's package in the compute emulator through csrun. The emulator is
        /// shut down first, so that csrun starts it again with the profiler environment, which the
        /// role processes it starts inherit.
        /// </summary>
        private void StartComputeEmulator(AzureComputeEmulatorStartInfo info, StartProcessContext context)
        {
            string csrun = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft SDKs", "Azure", "Emulator", "csrun.exe");
            if (info.StartStorageEmulator)
                RunToEnd(CreateStart(csrun, "/devstore:start", null), true);
            RunToEnd(CreateStart(csrun, "/devfabric:shutdown", null), false);

            string packageFolder = Path.Combine(info.ProgramPath, "csx", info.Configuration);
            string configuration = Path.Combine(info.ProgramPath, info.OutputPath, "ServiceConfiguration." + info.ServiceConfiguration + ".cscfg");
            ProcessStartInfo run = CreateStart(csrun, "/run:\"" + packageFolder + ";" + configuration + "\""
                + (info.UseIisExpress ? " /useiisexpress" : "") + (info.UseFullEmulator ? "" : " /useemulatorexpress"), null);
            StringDictionary environment = context.GetProfilerEnvironment();
            foreach (string key in environment.Keys)
                run.EnvironmentVariables[key] = environment[key];
            RunToEnd(run, true);
        }

        /// <summary>
        /// Gives IIS's services the profiler environment and restarts IIS, so that the worker
        /// processes it starts for the request address are profiled. The services' environment is
        /// put back when the session stops.
        /// </summary>
        private void RestartIis(StartProcessContext context)
        {
            StringDictionary environment = context.GetProfilerEnvironment();
            string[] variables = environment.Keys.Cast<string>().Select(key => key + "=" + environment[key]).ToArray();
            object[] previous = new object[IisServices.Length];
            int changed = 0;
            Session.StateChanged += (sender, e) =>
            {
                if (e.State != ActiveSessionState.Stopped)
                    return;
                for (int i = 0; i < changed; i++)
                {
                    using (RegistryKey key = OpenServiceKey(IisServices[i]))
                    {
                        if (previous[i] != null)
                            key.SetValue("Environment", previous[i], RegistryValueKind.MultiString);
                        else
                            key.DeleteValue("Environment", false);
                    }
                }
            };
            try
            {
                for (; changed < IisServices.Length; changed++)
                {
                    using (RegistryKey key = OpenServiceKey(IisServices[changed]))
                    {
                        previous[changed] = key.GetValue("Environment");
                        key.SetValue("Environment", variables, RegistryValueKind.MultiString);
                    }
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                throw new ProfilerException("Failed to set the environment of IIS; profiling IIS needs administrator rights.", ex);
            }

            RunToEnd(CreateStart(Path.Combine(Environment.SystemDirectory, "iisreset.exe"), "/restart", null), true);
        }

        private static RegistryKey OpenServiceKey(string service)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + service, true);
            if (key == null)
                throw new ProfilerException("IIS is not installed on this computer (no " + service + " service).");
            return key;
        }

        /// <summary>
        /// Runs a tool and waits for it; with mustSucceed a non-zero exit code fails the start.
        /// </summary>
        private static void RunToEnd(ProcessStartInfo start, bool mustSucceed)
        {
            try
            {
                using (Process process = Process.Start(start))
                {
                    process.WaitForExit();
                    if (mustSucceed && process.ExitCode != 0)
                        throw new ProfilerException("'" + start.FileName + " " + start.Arguments + "' failed with exit code " + process.ExitCode + ".");
                }
            }
            catch (Win32Exception ex)
            {
                throw new ProfilerException("Failed to start '" + start.FileName + "'.", ex);
            }
        }

        /// <summary>
        /// Null for start infos whose process is not started from a command line here (test
        /// runner, timing session, IIS, Store and emulator apps, Silverlight pages).
        /// </summary>
        private static ProcessStartInfo CreateProcessStartInfo(ProfileProcessStartInfo info)
        {
            string arguments;
            switch (info.ProfilingType)
            {
                case ProfilingType.Managed:
                    arguments = info.ProgramArguments;
                    break;
                case ProfilingType.IISExpress:
                    arguments = "/site:\"" + info.Site + "\"";
                    if (!string.IsNullOrEmpty(info.IISExpressConfig))
                        arguments += " /config:\"" + info.IISExpressConfig + "\"";
                    if (!string.IsNullOrEmpty(info.IISExpressAppPool))
                        arguments += " /apppool:\"" + info.IISExpressAppPool + "\"";
                    break;
                case ProfilingType.Cassini:
                    // A trailing separator would escape the closing quote.
                    arguments = string.Format(System.Globalization.CultureInfo.InvariantCulture, "/port:{0} /path:\"{1}\" /vpath:\"/{2}\"",
                        info.WebPort, info.ProgramPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), info.VirtualPath);
                    return CreateStart(GetDevelopmentServerPath(info.WebDevVersion), arguments, info.WorkingDirectory);
                case ProfilingType.Silverlight when info.SilverlightStartType == SilverlightStartType.None:
                    // Out of browser: the launcher runs the package as an installed application would.
                    return CreateStart(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft Silverlight", "sllauncher.exe"),
                        "/emulate:\"" + info.ProgramPath + "\" /origin:\"" + new Uri(info.ProgramPath).AbsoluteUri + "\"", null);
                default:
                    return null;
            }
            return CreateStart(info.ProgramPath, arguments, info.WorkingDirectory);
        }

        private static ProcessStartInfo CreateStart(string program, string arguments, string workingDirectory)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments ?? "");
            start.UseShellExecute = false;
            start.WorkingDirectory = !string.IsNullOrEmpty(workingDirectory) ? workingDirectory : Path.GetDirectoryName(program);
            return start;
        }

        private static string GetDevelopmentServerPath(WebDevVersion version)
        {
            string devServerFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86), "microsoft shared", "DevServer");
            return version == WebDevVersion.Web2005
                ? Path.Combine(devServerFolder, "10.0", "WebDev.WebServer40.exe")
                : Path.Combine(devServerFolder, "9.0", "WebDev.WebServer20.exe");
        }
    }

    [ComImport, Guid("F27C3930-8029-4AD1-94E3-3DBA417810C1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPackageDebugSettings
    {
        void EnableDebugging([MarshalAs(UnmanagedType.LPWStr)] string packageFullName,
            [MarshalAs(UnmanagedType.LPWStr)] string debuggerCommandLine, IntPtr environment);

        void DisableDebugging([MarshalAs(UnmanagedType.LPWStr)] string packageFullName);
    }

    [ComImport, Guid("B1AEC16F-2383-4852-B0E9-8F0B1DC66B4D")]
    internal class PackageDebugSettings
    {
    }

    [ComImport, Guid("2E941141-7F97-4756-BA1D-9DECDE894A3D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IApplicationActivationManager
    {
        void ActivateApplication([MarshalAs(UnmanagedType.LPWStr)] string appUserModelId,
            [MarshalAs(UnmanagedType.LPWStr)] string arguments, int options, out int processId);
    }

    [ComImport, Guid("45BA127D-10A8-46EA-8AB7-56EA9078943C")]
    internal class ApplicationActivationManager
    {
    }
}
