using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using GaltaVan.NetMemProfiler.Presenters;
using GaltaVan.NetMemProfiler.VsIntegration;
using GaltaVan.Profiler;
using GaltaVan.Profiler.Memory;
using Xunit;

namespace GaltaVan.NetMemProfiler.Tests
{
    public class SessionTests
    {
        [Fact]
        public async Task StartProfilerRunsTheProgramWithTheProfilerEnvironment()
        {
            var app = new VsProfilerApplication(new MemProfilerVsPackage());
            var presenter = new ProfilerMainPresenter(app);
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            string script = Path.Combine(folder, "run.sh");
            File.WriteAllText(script, "#!/bin/sh\necho \"$PWD|$1|$2\" > out.txt\nenv >> out.txt\nsleep 30\n");
            System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
            var start = new ProfileProcessStartInfo(ProfilingType.Managed, script) { ProgramArguments = "one two", WorkingDirectory = folder };

            await app.StartProfilerAsync(presenter, new[] { start }, null, null, new SessionStartSettings());

            string output = WaitForFile(Path.Combine(folder, "out.txt"));
            Assert.StartsWith(folder + "|one|two", output);
            Assert.Contains("cor_profiler=" + ProfilerSettings.ProfilerCallbackClsId.ToString("B"), output, StringComparison.OrdinalIgnoreCase);
            Assert.Equal(ActiveSessionState.Running, presenter.Session.State);
            int pid = presenter.Session.GetProcessInfo(presenter.Session.GetProfiledProcesses()[0].Id).Id;
            Assert.Same(presenter, app.FindPresenterForProcess(pid));
            presenter.Session.StopAsync();
        }

        private static string WaitForFile(string path)
        {
            for (int i = 0; i < 100 && !File.Exists(path); i++)
                Thread.Sleep(100);
            Thread.Sleep(200);
            return File.ReadAllText(path);
        }
    }
}
