/*
 * Starts Visual Studio projects under the profiler by turning each project's debug targets into
 * profiled processes. VsProcessStarterFactory picks VsProfileProcessStarter when the start info is
 * a VsProjectProfileProcessStartInfo, which carries the debugger, project and configuration
 * interfaces. StartProcessAsync moves the work to the Visual Studio main thread. There each debug
 * target gets a start context, and ValidateTarget checks it and gives it the profiler environment.
 * The kept targets are launched together through the Visual Studio debugger when the custom
 * starter is a DbgProcessStarter, or otherwise started one by one according to their launch
 * operation. Every kept context is disposed at the end.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Threading.Tasks;

using EnvDTE;

using GaltaVan.Diagnostics;
using GaltaVan.Threading;
using GaltaVan.NetMemProfiler.VsIntegration;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using GaltaVan.Profiler;

namespace GaltaVan.Profiler.VsIntegration
{
    /// <summary>
    /// Per-launch starter: buildManager and startInfo are fixed at construction, and startInfo is
    /// also handed to the base ProcessStarter.
    /// </summary>
    internal class VsProfileProcessStarter : ProcessStarter
    {
        static readonly ILogger DbgLogger = LoggerManager.GetLogger("-GaltaVan.Profiler.VsIntegration.VsProfileProcessStarter");

        /// <summary>
        /// Process names that GetProcessClassification reclassifies as worker processes; the .NET
        /// Core list adds iisexpress.exe itself. They are compared exactly, case included, with
        /// ProcessInfo.ProcessName.
        /// </summary>
        static readonly string[] WorkerProcessNames = { "iisexpresstray.exe" };
        static readonly string[] DotNetCoreWorkerProcessNames = { "iisexpress.exe", "iisexpresstray.exe" };

        IVsSolutionBuildManager2 buildManager;
        VsProjectProfileProcessStartInfo startInfo;

        public VsProfileProcessStarter(IVsSolutionBuildManager2 buildManager, 
            VsProjectProfileProcessStartInfo startInfo)
            : base(startInfo)
        {
            this.buildManager = buildManager;
            this.startInfo = startInfo;
        }

        async protected override Task StartProcessAsync(bool resourceTrackerEnabled, GaltaVan.Threading.OpInfoToken opInfo)
        {
            // The calls into Visual Studio are made on its main thread through
            // ThreadHelper.Generic.BeginInvoke. The completion source carries back success or the
            // thrown exception, so awaiting it rethrows any failure to the caller of
            // StartProcessAsync.
            TaskCompletionSource<bool> mainThreadCompletionSource = new TaskCompletionSource<bool>();
            ThreadHelper.Generic.BeginInvoke(() =>
            {
                try
                {
                    StartProcessInMainThread(resourceTrackerEnabled, opInfo);
                    mainThreadCompletionSource.SetResult(true);
                }
                catch (Exception ex)
                {
                    mainThreadCompletionSource.SetException(ex);
                }
            });
            await mainThreadCompletionSource.Task;
        }


        private void StartProcessInMainThread(bool resourceTrackerEnabled, GaltaVan.Threading.OpInfoToken opInfo)
        {
            // allowInjectExe is true only when the custom starter is a DbgProcessStarter. It
            // switches between launching all targets through the debugger and starting them one by
            // one.
            DbgProcessStarter dbgStarter = CustomStarter as DbgProcessStarter;

            bool allowInjectExe = dbgStarter != null;

            IVsQueryDebuggableProjectCfg2 cfg2 = startInfo.QueryDebuggableProjectCfg;
            // Without the query interface, no target is read and the method returns having started
            // nothing.
            if (cfg2 != null)
            {
                const uint maxTargets = 10;

                VsDebugTargetInfo4[] targetArr = new VsDebugTargetInfo4[maxTargets];
                uint[] count = new uint[1];

                // At most maxTargets entries are filled. count[0] receives how many are valid, and
                // only that many are processed.
                cfg2.QueryDebugTargets(0, (uint)targetArr.Length, targetArr, count);

                List<VsDebugTargetInfo4> targetList = new List<VsDebugTargetInfo4>();
                List<StartProcessContext> contextList = new List<StartProcessContext>();

                try
                {
                    // Need to collect valid targets and create start contexts, so
                    // failures can be notified where necessary.
                    for (int i = 0; i < count[0]; i++)
                    {
                        // Each target gets its own context, and contextList stays index-aligned
                        // with targetList, so contextList[i] belongs to targetList[i].
                        StartProcessContext context = BeginStartProcess(true);
                        VsDebugTargetInfo4 target;
                        bool isValid;
                        try
                        {
                            // ValidateTarget may rewrite the target, for example to add the
                            // profiler environment, so the updated copy in target is the one kept.
                            isValid = ValidateTarget(targetArr[i], context.GetProfilerEnvironment(), out target);
                        }
                        catch
                        {
                            // A target that ValidateTarget throws for is not kept, so its context
                            // is disposed here.
                            context.Dispose();
                            throw;
                        }
                        // With allowInjectExe every target is kept, even ones ValidateTarget
                        // rejected. Otherwise a rejected target's context is aborted, and that
                        // context never reaches the finally block.
                        if (isValid || allowInjectExe)
                        {
                            targetList.Add(target);
                            contextList.Add(context);
                        }
                        else
                        {
                            context.Abort();
                        }
                    }

                    if (targetList.Count > 0)
                    {
                        try
                        {
                            if (allowInjectExe)
                            {
                                // Recorded as the launch action of each process handed to
                                // dbgStarter.
                                const DbgLaunchAction initiallyIgnoredLaunchAction = DbgLaunchAction.UseStdDbgEngine;

                                VsDebugTargetProcessInfo[] resultArr = new VsDebugTargetProcessInfo[targetList.Count];
                                // All kept targets are launched in one call, and resultArr[i]
                                // holds the outcome for targetList[i].
                                startInfo.VsDebugger.LaunchDebugTargets4((uint)targetList.Count, targetList.ToArray(), resultArr);

                                for (int i = 0; i < resultArr.Length; i++)
                                {
                                    VsDebugTargetInfo4 targetInfo = targetList[i];
                                    int processId = (int)resultArr[i].dwProcessId;
                                    // When the debugger reports process id zero, the id in the
                                    // target is used instead. When both are zero, no ProcessInfo
                                    // is created.
                                    if (processId == 0)
                                        processId = (int)targetInfo.dwProcessId;

                                    ProcessInfo startedProcessInfo = null;

                                    if (processId != 0)
                                    {
                                        try
                                        {
                                            startedProcessInfo = ProcessInfo.FromProcessId(processId);
                                        }
                                        catch (Exception ex)
                                        {
                                            // A failure here is only logged, which leaves
                                            // startedProcessInfo null so the loop still notifies
                                            // the context.
                                            DbgLogger.Warn("Failed to retrieve ProcessInfo from started processId, " + processId, ex);
                                        }
                                    }

                                    if (startedProcessInfo != null)
                                    {
                                        StartedProcessInfo info = new StartedProcessInfo();
                                        info.LaunchAction = initiallyIgnoredLaunchAction;
                                        info.ProcessInfo = startedProcessInfo;
                                        dbgStarter.AddStartedProcess(info);
                                    }

                                    // Called even when startedProcessInfo is null, so every
                                    // context learns the outcome of its target.
                                    contextList[i].NotifyStarted(startedProcessInfo);

                                    // Targets attached to a suspended launch process have their
                                    // primary thread resumed after the context is notified.
                                    if( targetInfo.dlo == (uint)_DEBUG_LAUNCH_OPERATION4.DLO_AttachToSuspendedLaunchProcess )
                                    {
                                        if (startedProcessInfo != null)
                                            startedProcessInfo.ResumePrimaryThread();
                                    }
                                }
                            }
                            else
                            {
                                for (int i = 0; i < targetList.Count; i++)
                                {
                                    VsDebugTargetInfo4 targetInfo = targetList[i];

                                    // Without allowInjectExe, only targets that ValidateTarget
                                    // accepted are kept. Each therefore has one of the three
                                    // launch operations handled below, since DLO_AlreadyRunning
                                    // targets were aborted earlier.
                                    switch (targetInfo.dlo)
                                    {
                                        case (uint)DEBUG_LAUNCH_OPERATION.DLO_CreateProcess:
                                            bool isExecutable = false;
                                            try
                                            {
                                                // The target is run directly only if bstrExe is a
                                                // rooted path to an existing file with an .exe
                                                // extension, compared case-insensitively. Any
                                                // exception from these checks leaves it to the
                                                // shell.
                                                if (!string.IsNullOrEmpty(targetInfo.bstrExe) && Path.IsPathRooted(targetInfo.bstrExe)
                                                    && File.Exists(targetInfo.bstrExe) && string.Equals(Path.GetExtension(targetInfo.bstrExe), ".exe", StringComparison.InvariantCultureIgnoreCase))
                                                {
                                                    isExecutable = true;
                                                }
                                            }
                                            catch (Exception) {
                                                // Ignore
                                            }
                                            
                                            // This local hides the startInfo field for the rest of
                                            // the switch block.
                                            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
                                            startInfo.FileName = targetInfo.bstrExe;
                                            startInfo.WorkingDirectory = targetInfo.bstrCurDir;
                                            startInfo.Arguments = targetInfo.bstrArg;

                                            // Non-executables such as documents or relative paths
                                            // go through the shell. ProcessStartInfo environment
                                            // variables can only be used when UseShellExecute is
                                            // false, so the environment is set for executables
                                            // only.
                                            startInfo.UseShellExecute = !isExecutable;

                                            if (isExecutable)
                                            {
                                                // bstrEnv is the block that ValidateTarget built,
                                                // holding the target's own variables plus the
                                                // profiler's.
                                                StringDictionary targetEnvDict = SplitEnvironmentString(targetInfo.bstrEnv);

                                                // Without the merge flag, which ValidateTarget sets
                                                // when the target had no environment block, the
                                                // process gets only the target's block instead of
                                                // also inheriting this process's variables.
                                                if ((targetInfo.LaunchFlags & (uint)__VSDBGLAUNCHFLAGS2.DBGLAUNCH_MergeEnv) == 0)
                                                    startInfo.EnvironmentVariables.Clear();

                                                // Example: starting from the inherited environment
                                                // with merge set, a block of A=1 and P=2 sets A and
                                                // P and leaves every other inherited variable in
                                                // place.
                                                foreach (string key in targetEnvDict.Keys)
                                                {
                                                    startInfo.EnvironmentVariables[key] = targetEnvDict[key];
                                                }

                                            }
                                            StartProcessFromStartInfo(startInfo, ProcessType.CSharp, contextList[i]);
                                            break;
                                        case (uint)_DEBUG_LAUNCH_OPERATION3.DLO_LaunchBrowser:
                                            // Browser targets carry the address to open in
                                            // bstrExe; an empty one starts nothing.
                                            if (!string.IsNullOrEmpty(targetInfo.bstrExe))
                                                LaunchIE(targetInfo.bstrExe, false, contextList[i]);
                                            break;
                                        case (uint)_DEBUG_LAUNCH_OPERATION4.DLO_AttachToSuspendedLaunchProcess:
                                            if( targetInfo.dwProcessId != 0 )
                                            {
                                                // Assume that process has been started suspended, so resume primary thread
                                                ProcessInfo targetProcessInfo = ProcessInfo.FromProcessId((int)targetInfo.dwProcessId);
                                                // ValidateTarget has already injected the profiler
                                                // into this process, and failing to resume it is
                                                // reported as a ProfilerException.
                                                if (!targetProcessInfo.TryResumePrimaryThread())
                                                    throw new ProfilerException("Failed to locate primary thread of profiled process.");

                                                contextList[i].NotifyStarted(targetProcessInfo);
                                            }
                                            break;
                                    }
                                }
                            }

                            // Returning here still runs the finally block, so every kept context
                            // is disposed after the launches.
                            return;
                        }
                        catch (ProfilerException)
                        {
                            // A ProfilerException passes through unchanged, and any other
                            // exception is wrapped with a launch message.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            throw new ProfilerException("Failed to launch projects for debugging.", ex);
                        }
                    }
                }
                finally
                {
                    // Runs on success and on failure alike. Contexts aborted in the validation
                    // loop were never added, and the one whose validation threw was disposed
                    // there.
                    foreach (StartProcessContext context in contextList)
                    {
                        context.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Launches one target through the debugger without debugging and returns its process, or
        /// null when no process id was reported. VsDebugTargetInfo4 is a struct, so setting
        /// DBGLAUNCH_NoDebug changes only this copy.
        /// </summary>
        ProcessInfo StartUsingDebugger(VsDebugTargetInfo4 targetInfo)
        {
            switch (targetInfo.dlo)
            {
                case (uint)DEBUG_LAUNCH_OPERATION.DLO_CreateProcess:
                case (uint)_DEBUG_LAUNCH_OPERATION3.DLO_LaunchBrowser:

                    targetInfo.LaunchFlags |= (uint)__VSDBGLAUNCHFLAGS.DBGLAUNCH_NoDebug;
                    VsDebugTargetProcessInfo[] result = new VsDebugTargetProcessInfo[1];
                    try
                    {
                        startInfo.VsDebugger.LaunchDebugTargets4(1, new VsDebugTargetInfo4[] { targetInfo }, result);
                        if (result[0].dwProcessId != 0)
                            return ProcessInfo.FromProcessId((int)result[0].dwProcessId);
                        return null;
                    }
                    catch (Exception ex)
                    {
                        throw new ProfilerException("Failed to launch Visual Studio debug profile target.", ex);
                    }
                default:
                    // Any other launch operation is rejected with the same message that
                    // ValidateTarget uses.
                    throw new ProfilerException(".NET Memory Profiler does not support the current Visual Studio debug profile.");
            }
        }

        protected override ProcessClassification GetProcessClassification(ProcessInfo processInfo, ProcessInfo startedProcessInfo)
        {
            // Only a base classification of WebServerProcess is refined; every other result is
            // returned as the base computed it.
            ProcessClassification classification = base.GetProcessClassification(processInfo, startedProcessInfo);

            if(classification == ProcessClassification.WebServerProcess)
            {
                // Special case, IIS Express (and later for .NET Core) has worker processes that are launched by the IIS/tray  
                // launcher

                string currentProcessName = processInfo.ProcessName;
                // Example: iisexpress.exe becomes a worker only for .NET Core projects. For other
                // projects it stays a web server process, and only iisexpresstray.exe is
                // reclassified.
                foreach(string workerProcessName in startInfo.IsDotNetCore ? DotNetCoreWorkerProcessNames : WorkerProcessNames)
                {
                    if (string.Equals(workerProcessName, currentProcessName))
                        return ProcessClassification.WorkerProcess;
                }
            }
            return classification;
        }

        private bool ValidateTarget(VsDebugTargetInfo4 targetInfo, StringDictionary envVars, out VsDebugTargetInfo4 updatedTarget)
        {
            // A null, empty or "." remote machine name means the local machine; anything else is
            // rejected before the launch operation is looked at.
            if (!string.IsNullOrEmpty(targetInfo.bstrRemoteMachine) && targetInfo.bstrRemoteMachine != ".")
                throw new ProfilerException("Cannot profile a Visual Studio project on a remote machine.");

            // updatedTarget starts as a copy of the struct, so changes to it do not touch
            // targetInfo.
            updatedTarget = targetInfo;

            switch (targetInfo.dlo)
            {
                // False here means the caller launches an already running target unchanged when
                // allowInjectExe is true, and aborts its context otherwise.
                case (uint)DEBUG_LAUNCH_OPERATION.DLO_AlreadyRunning:
                    // Can't modify these, so there's nothing to check
                    return false;
                // The process already exists, so the profiler is injected through InjectCallback
                // using its id. A zero id or a failed injection throws instead of letting it run
                // unprofiled.
                case (uint)_DEBUG_LAUNCH_OPERATION4.DLO_AttachToSuspendedLaunchProcess:
                    bool profilerInitialized = false;
                    if(targetInfo.dwProcessId != 0)
                    {
                        using (ProcessInfo processInfo = ProcessInfo.FromProcessId((int)targetInfo.dwProcessId))
                        {
                            profilerInitialized = InjectCallback(processInfo, envVars);
                        }
                    }
                    if (!profilerInitialized)
                        throw new ProfilerException("Failed to initialize profiler in process launched by Visual Studio.");
                   break;
               case (uint)DEBUG_LAUNCH_OPERATION.DLO_CreateProcess:
                   StringDictionary envDict = new StringDictionary();

                   // With no block of its own, the target would get an environment made only of
                   // the profiler variables. DBGLAUNCH_MergeEnv asks for them to be merged with
                   // the inherited environment.
                   if (targetInfo.bstrEnv == null)
                   {
                       updatedTarget.LaunchFlags |= (uint)__VSDBGLAUNCHFLAGS2.DBGLAUNCH_MergeEnv;
                   }
                   else
                   {
                       StringDictionary targetEnvDict = SplitEnvironmentString(targetInfo.bstrEnv);
                       foreach (string key in targetEnvDict.Keys)
                       {
                           envDict[key] = targetEnvDict[key];
                       }
                   }

                   // Profiler variables are written last, so they replace a target variable of the
                   // same name, and StringDictionary compares keys case-insensitively. Example:
                   // target A=1, P=0 and profiler P=2 give A=1, P=2.
                   foreach (string key in envVars.Keys)
                   {
                       envDict[key] = envVars[key];
                   }

                   // The merged dictionary replaces bstrEnv as a single environment string built
                   // by BuildEnvironmentString.
                   updatedTarget.bstrEnv = BuildEnvironmentString(envDict);
                   return true;
               // Browser targets are accepted unchanged, and no profiler environment is added to
               // them.
               case (uint)_DEBUG_LAUNCH_OPERATION3.DLO_LaunchBrowser:
                   return true;
                default:
                    throw new ProfilerException(".NET Memory Profiler does not support the current Visual Studio debug profile.");
            }
            return true;
        }

        /// <summary>
        /// Solution build event sink holding the starter and a list of environment pairs. Its
        /// handlers return S_OK and never set the cancel flag.
        /// </summary>
        sealed class VsUpdateSolutionEvents : IVsUpdateSolutionEvents
        {
            readonly VsProfileProcessStarter processStarter;
            List<KeyValuePair<string, string>> oldEnvVars;

            internal VsUpdateSolutionEvents(VsProfileProcessStarter processStarter, List<KeyValuePair<string, string>> oldEnvVars)
            {
                this.processStarter = processStarter;
                this.oldEnvVars = oldEnvVars;
            }


            #region IVsUpdateSolutionEvents Members

            public int UpdateSolution_Begin(ref int pfCancelUpdate)
            {
                return Microsoft.VisualStudio.VSConstants.S_OK;
            }

            public int UpdateSolution_Done(int fSucceeded, int fModified, int fCancelCommand)
            {
                int busy;
                processStarter.buildManager.QueryBuildManagerBusy(out busy);
                return Microsoft.VisualStudio.VSConstants.S_OK;
            }

            public int UpdateSolution_StartUpdate(ref int pfCancelUpdate)
            {
                return Microsoft.VisualStudio.VSConstants.S_OK;
            }

            public int UpdateSolution_Cancel()
            {
                return Microsoft.VisualStudio.VSConstants.S_OK;
            }

            public int OnActiveProjectCfgChange(IVsHierarchy pIVsHierarchy)
            {
                return Microsoft.VisualStudio.VSConstants.S_OK;
            }

            #endregion
        }
    }

    /// <summary>
    /// Picks the Visual Studio starter for project start infos and leaves every other kind to
    /// StandardProcessStarterFactory, passing the shared build manager along.
    /// </summary>
    internal class VsProcessStarterFactory : StandardProcessStarterFactory
    {
        readonly IVsSolutionBuildManager2 buildManager;

        internal VsProcessStarterFactory(IVsSolutionBuildManager2 buildManager)
        {
            this.buildManager = buildManager;
        }

        public override ProcessStarter Create(ProfileProcessStartInfo startInfo)
        {
            if( startInfo is VsProjectProfileProcessStartInfo )
            {
                return new VsProfileProcessStarter(buildManager, (VsProjectProfileProcessStartInfo)startInfo);
            }

            return base.Create(startInfo);
        }
    }

    internal class VsProjectProfileProcessStartInfo : ProfileProcessStartInfo
    {
        /// <summary>
        /// Copy constructor for Clone. Assign copies the base settings and the Visual Studio
        /// interface references, so the clone shares the same objects.
        /// </summary>
        private VsProjectProfileProcessStartInfo(VsProjectProfileProcessStartInfo other)
        {
            Assign(other);
        }

        internal VsProjectProfileProcessStartInfo(IVsDebugger4 vsDebugger, IVsProject project, IVsDebuggableProjectCfg debuggableProjectCfg, IVsQueryDebuggableProjectCfg2 queryDebuggableProjectCfg, bool isDotNetCore)
            : base(ProfilingType.VsProject, "Project")
        {
            this.VsDebugger = vsDebugger;
            this.Project = project;
            this.DebuggableProjectCfg = debuggableProjectCfg;
            this.QueryDebuggableProjectCfg = queryDebuggableProjectCfg;
            this.IsDotNetCore = isDotNetCore;
            // Project is already set at this point, which GetProfilingName needs to read the
            // caption.
            UpdateProfilingName(null);
        }

        internal IVsDebugger4 VsDebugger { get; private set; }
        internal IVsProject Project { get; private set; }
        internal IVsDebuggableProjectCfg DebuggableProjectCfg { get; private set; }
        internal IVsQueryDebuggableProjectCfg2 QueryDebuggableProjectCfg { get; private set; }

        protected override string GetProfilingName(string suggestedName)
        {
            // Uses the caption of the project's root hierarchy item when the project is a
            // hierarchy and the property call succeeds with a string. Otherwise the fixed name is
            // returned.
            IVsHierarchy hierarchy = Project as IVsHierarchy;
            object caption;
            if (hierarchy != null &&
                ErrorHandler.Succeeded(hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_Caption, out caption)) &&
                caption is string)
            {
                return (string)caption;
            }
            return "Visual Studio Project";
        }

        public override ProfileProcessStartInfo Clone()
        {
            return new VsProjectProfileProcessStartInfo(this);
        }

        public override bool Assign(ProfileProcessStartInfo other)
        {
            VsProjectProfileProcessStartInfo otherVs = other as VsProjectProfileProcessStartInfo;
            // Only the same type can be assigned; anything else throws InvalidOperationException
            // rather than returning false.
            if( otherVs == null )
                throw new InvalidOperationException("Can only assign a VsProjectProfileProcessStartInfo to VsProjectProfileProcessStartInfo.");

            // The returned flag is the one base.Assign reports; copying the Visual Studio
            // references afterwards does not change it.
            bool changed = base.Assign(other);
            this.VsDebugger = otherVs.VsDebugger;
            this.Project = otherVs.Project;
            this.DebuggableProjectCfg = otherVs.DebuggableProjectCfg;
            this.QueryDebuggableProjectCfg = otherVs.QueryDebuggableProjectCfg;
            return changed;
        }
    }
}
