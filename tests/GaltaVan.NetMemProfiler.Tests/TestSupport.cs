using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;

using GaltaVan.NetMemProfiler.VsIntegration;

// Each application creates a Windows Forms window, and libgdiplus fails when windows are created
// on several threads at once.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GaltaVan.NetMemProfiler.Tests
{
    internal static class TestSupport
    {
        /// <summary>
        /// The application as the package creates it, on a package that Visual Studio has not sited.
        /// Its hidden form would make the test thread's context a Windows Forms one that no message
        /// loop pumps, so awaits in tests could never resume: that context is not installed.
        /// </summary>
        internal static VsProfilerApplication CreateApplication()
        {
            System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
            return new VsProfilerApplication(new MemProfilerVsPackage());
        }

        internal static string CreateFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// An executable script in a new folder that writes its folder, arguments and environment to
        /// out.txt in its working directory, then stays up.
        /// </summary>
        internal static string WriteScript()
        {
            string script = Path.Combine(CreateFolder(), "run.sh");
            File.WriteAllText(script, "#!/bin/sh\nenv > env.txt\necho \"$PWD|$1|$2\" > out.txt\nsleep 30\n");
            Process.Start("chmod", "+x " + script).WaitForExit();
            return script;
        }

        internal static void WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
        }

        internal static string ReadWhenWritten(string path)
        {
            WaitUntil(() => File.Exists(path) && new FileInfo(path).Length > 0);
            return File.ReadAllText(path);
        }

        /// <summary>
        /// An object of a COM interface that answers every call with the defaults.
        /// </summary>
        internal static T Fake<T>()
        {
            return (T)new FakeProxy(typeof(T)).GetTransparentProxy();
        }

        private sealed class FakeProxy : RealProxy
        {
            internal FakeProxy(Type type)
                : base(type)
            {
            }

            public override IMessage Invoke(IMessage msg)
            {
                return new ReturnMessage(0, null, 0, null, (IMethodCallMessage)msg);
            }
        }
    }
}
