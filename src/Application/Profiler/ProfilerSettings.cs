using System;
using System.Globalization;
using System.IO;

using GaltaVan.NetMemProfiler.Licensing;

namespace GaltaVan.Profiler
{
    public enum ProfilerEdition
    {
        Standard,
        Basic,
        Professional,
        Enterprise
    }

    public static class ProfilerSettings
    {
        /// <summary>
        /// The edition the installed licence unlocks; without a licence, Standard.
        /// </summary>
        public static ProfilerEdition Edition
        {
            get { return A.HR.Edition; }
        }

        /// <summary>
        /// CLSID of the profiler callback that the runtime loads into profiled processes.
        /// </summary>
        public static Guid ProfilerCallbackClsId { get; } = new Guid("{5B2C7A61-3E0D-4F4B-9C1A-8D7E2F6B4A90}");
    }

    public enum SymbolLoad
    {
        Disable,
        Enable
    }

    public static class DefaultSettings
    {
        public static SymbolLoad LoadSymbols { get; set; } = SymbolLoad.Enable;
    }

    public class SessionStartSettings
    {
        public bool LoadSymbols { get; set; }

        public ProfilerProject Project { get; set; }

        /// <summary>
        /// When set, processes are launched through it instead of being started directly.
        /// </summary>
        public CustomProcessStarter ProcessStarter { get; set; }
    }

    public static class ProfilerFolders
    {
        private static readonly string LocalApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        public static string LocalApplicationDataFolder
        {
            get { return Path.Combine(LocalApplicationData, "GaltaVan", "MemProfiler4"); }
        }

        /// <summary>
        /// The current folder first, then the folder of the version before it.
        /// </summary>
        public static string[] LocalApplicationDataFolders
        {
            get { return new[] { LocalApplicationDataFolder, Path.Combine(LocalApplicationData, "GaltaVan", "MemProfiler3") }; }
        }

        /// <summary>
        /// The native helper libraries lie beside this assembly, in a folder for the process's
        /// bitness.
        /// </summary>
        public static string GetNativeBasePath()
        {
            string baseFolder = Path.GetDirectoryName(typeof(ProfilerFolders).Assembly.Location);
            return Path.Combine(baseFolder, Environment.Is64BitProcess ? "x64" : "x86");
        }
    }

    [Serializable]
    public class ProfilerException : Exception
    {
        public ProfilerException(string message)
            : base(message)
        {
        }

        public ProfilerException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    public static class ProfilerCultureInfo
    {
        public static CultureInfo CurrentCulture
        {
            get { return CultureInfo.CurrentCulture; }
        }
    }
}
