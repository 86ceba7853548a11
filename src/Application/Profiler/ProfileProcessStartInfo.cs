/*
 * Describes what a profiling session starts and how: a settings class holding the profiling type,
 * program path and options for each kind of target, a subclass for compute emulator projects, and
 * helpers that read a Store package's manifest or find IIS Express. Settings are copied and
 * compared by reflection over the public properties of the base type only. Just string, int, bool
 * and enum properties survive a round trip through one XML element, so the Store app and the
 * connect start info are dropped. GetAppFromFolder fills a native package id from the manifest's
 * Identity element and asks native functions for the package's full and family names.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

using GaltaVan.WinInterop.Kernel;

namespace GaltaVan.Profiler
{
    public enum ProfilingType
    {
        None,
        Managed,
        WebClient,
        WebApplication,
        Cassini,
        IISExpress,
        Silverlight,
        WinStoreApp,
        AzureComputeEmulator,
        VsProject,
        VsSolution,
        TestRunner,
        DotNetTimingProfiler
    }

    public enum AllowedProcess
    {
        Self,
        AllDescendants
    }

    public enum WebDevVersion
    {
        Web,
        Web2005
    }

    public enum SilverlightStartType
    {
        None,
        SpecificPage,
        DynamicHtml
    }

    /// <summary>
    /// What to start for a profiling session and how.
    /// </summary>
    public class ProfileProcessStartInfo
    {
        public ProfileProcessStartInfo()
        {
        }

        /// <summary>
        /// The name comes from the program's file name, or from the type's name when the path is
        /// empty or holds invalid characters; subclasses can set their own name afterwards through
        /// UpdateProfilingName.
        /// </summary>
        public ProfileProcessStartInfo(ProfilingType profilingType, string programPath)
        {
            ProfilingType = profilingType;
            ProgramPath = programPath;
            UpdateProfilingName(null);
        }

        /// <summary>
        /// The install folder becomes ProgramPath, so the default name is the folder's last part:
        /// "C:\Apps\Foo" gives "Foo".
        /// </summary>
        public ProfileProcessStartInfo(WinStoreApp app)
            : this(ProfilingType.WinStoreApp, app.InstallFolder)
        {
            WinStoreApp = app;
        }

        public ProfilingType ProfilingType { get; set; }
        public string ProfilingName { get; set; }
        public string ProgramPath { get; set; }
        public string ProgramArguments { get; set; }
        public string WorkingDirectory { get; set; }
        public string RequestUrl { get; set; }
        public AllowedProcess AllowedProcesses { get; set; }
        public bool RunAs64Bit { get; set; }
        public bool IsDotNetCore { get; set; }
        public int WebPort { get; set; }
        public string VirtualPath { get; set; }
        public WebDevVersion WebDevVersion { get; set; }
        public string Site { get; set; }
        public string IISExpressConfig { get; set; }
        public string IISExpressAppPool { get; set; }
        public SilverlightStartType SilverlightStartType { get; set; }
        public WinStoreApp WinStoreApp { get; set; }

        /// <summary>
        /// A program to start once the profiled process runs, e.g. a client of a web site.
        /// </summary>
        public System.Diagnostics.ProcessStartInfo ConnectStartInfo { get; set; }

        protected void UpdateProfilingName(string suggestedName)
        {
            ProfilingName = GetProfilingName(suggestedName);
        }

        /// <summary>
        /// A suggested name wins, then the file name, then the enum name. For example, ProgramPath
        /// "C:\bin\App.exe" gives "App.exe", while a null path with type Managed gives "Managed".
        /// </summary>
        protected virtual string GetProfilingName(string suggestedName)
        {
            if (!string.IsNullOrEmpty(suggestedName))
                return suggestedName;
            if (!string.IsNullOrEmpty(ProgramPath) && ProgramPath.IndexOfAny(Path.GetInvalidPathChars()) < 0)
                return Path.GetFileName(ProgramPath);
            return ProfilingType.ToString();
        }

        public virtual ProfileProcessStartInfo Clone()
        {
            // A base instance is always built, so a subclass that doesn't override Clone loses its
            // type. Reference values such as WinStoreApp end up shared between the original and
            // the clone.
            ProfileProcessStartInfo clone = new ProfileProcessStartInfo();
            clone.Assign(this);
            return clone;
        }

        /// <summary>
        /// Copies every setting of other; true when any of them changed.
        /// </summary>
        public virtual bool Assign(ProfileProcessStartInfo other)
        {
            bool changed = false;
            // GetProperties on the base type lists only its public instance properties, so
            // subclass settings such as the emulator's are neither compared nor copied. Equals
            // compares strings by content; WinStoreApp, which defines no Equals, and
            // ProcessStartInfo are compared by reference.
            foreach (PropertyInfo property in typeof(ProfileProcessStartInfo).GetProperties())
            {
                object value = property.GetValue(other);
                if (!Equals(property.GetValue(this), value))
                {
                    property.SetValue(this, value);
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// The plain settings (text, numbers, flags) as attributes of one element.
        /// </summary>
        internal XElement ToXml()
        {
            // Null values are skipped, so reading the element back leaves those properties at
            // their defaults. Enums are written by name and bools as "true" or "false", which
            // FromXml parses back.
            XElement element = new XElement("StartInfo");
            foreach (PropertyInfo property in typeof(ProfileProcessStartInfo).GetProperties())
            {
                object value = property.GetValue(this);
                if (value != null && IsPlain(property.PropertyType))
                    element.SetAttributeValue(property.Name, value);
            }
            return element;
        }

        internal static ProfileProcessStartInfo FromXml(XElement element)
        {
            // The result is always the base type, even when the element came from a subclass
            // instance.
            ProfileProcessStartInfo info = new ProfileProcessStartInfo();
            foreach (XAttribute attribute in element.Attributes())
            {
                // Unknown attribute names and non-plain types are skipped, so extra attributes
                // don't stop loading. An enum name that doesn't match exactly makes Enum.Parse
                // throw, and text that isn't a number makes Convert.ChangeType throw for int.
                PropertyInfo property = typeof(ProfileProcessStartInfo).GetProperty(attribute.Name.LocalName);
                if (property == null || !IsPlain(property.PropertyType))
                    continue;
                object value = property.PropertyType.IsEnum
                    ? Enum.Parse(property.PropertyType, attribute.Value)
                    : Convert.ChangeType(attribute.Value, property.PropertyType, System.Globalization.CultureInfo.InvariantCulture);
                property.SetValue(info, value);
            }
            return info;
        }

        private static bool IsPlain(Type type)
        {
            return type == typeof(string) || type == typeof(int) || type == typeof(bool) || type.IsEnum;
        }
    }

    public class AzureComputeEmulatorStartInfo : ProfileProcessStartInfo
    {
        /// <summary>
        /// The base constructor first names the start after the project folder;
        /// UpdateProfilingName(projectName) then replaces that name unless projectName is null or
        /// empty.
        /// </summary>
        public AzureComputeEmulatorStartInfo(string solutionPath, string projectFolder, string projectName, string outputPath)
            : base(ProfilingType.AzureComputeEmulator, projectFolder)
        {
            SolutionPath = solutionPath;
            ProjectName = projectName;
            OutputPath = outputPath;
            UpdateProfilingName(projectName);
        }

        public string SolutionPath { get; private set; }
        public string ProjectName { get; private set; }
        public string OutputPath { get; private set; }
        public bool UseIisExpress { get; set; }
        public bool UseFullEmulator { get; set; }
        public string ServiceConfiguration { get; set; }
        public string Platform { get; set; }
        public string Configuration { get; set; }
        public bool StartStorageEmulator { get; set; }

        public override ProfileProcessStartInfo Clone()
        {
            // MemberwiseClone keeps the subtype and copies every field, including the emulator
            // settings that the reflection-based Assign would skip. Reference values are still
            // shared.
            AzureComputeEmulatorStartInfo clone = (AzureComputeEmulatorStartInfo)MemberwiseClone();
            return clone;
        }
    }

    /// <summary>
    /// A Windows Store app package, as its manifest names it.
    /// </summary>
    public class WinStoreApp
    {
        public WinStoreApp(string packageName, string applicationId, string installFolder, string packageFullName, string packageFamilyName)
        {
            PackageName = packageName;
            ApplicationId = applicationId;
            InstallFolder = installFolder;
            PackageFullName = packageFullName;
            PackageFamilyName = packageFamilyName;
        }

        public string PackageName { get; }
        public string ApplicationId { get; }
        public string InstallFolder { get; }
        public string PackageFullName { get; }
        public string PackageFamilyName { get; }
    }

    public static class WinStoreHelper
    {
        /// <summary>
        /// The app whose AppxManifest.xml lies in the folder, or null when there is none.
        /// </summary>
        public static WinStoreApp GetAppFromFolder(string folder)
        {
            // Null comes back when there is no manifest or its Identity has no Name. A missing
            // Applications element only leaves applicationId null.
            string manifestPath = Path.Combine(folder, "AppxManifest.xml");
            if (!File.Exists(manifestPath))
                return null;

            XElement manifest = XElement.Load(manifestPath);
            XNamespace ns = manifest.Name.Namespace;
            XElement identity = manifest.Element(ns + "Identity");
            string packageName = (string)identity?.Attribute("Name");
            string applicationId = (string)manifest.Element(ns + "Applications")?.Element(ns + "Application")?.Attribute("Id");
            if (packageName == null)
                return null;

            Version version = Version.Parse((string)identity.Attribute("Version"));
            UnsafeNativeMethods.PackageId id = new UnsafeNativeMethods.PackageId
            {
                ProcessorArchitecture = GetArchitecture((string)identity.Attribute("ProcessorArchitecture")),
                Version = ((ulong)version.Major << 48) | ((ulong)version.Minor << 32)
                    | ((ulong)Math.Max(0, version.Build) << 16) | (ulong)Math.Max(0, version.Revision),
                Name = packageName,
                Publisher = (string)identity.Attribute("Publisher")
            };
            return new WinStoreApp(packageName, applicationId, folder,
                GetPackageName(UnsafeNativeMethods.PackageFullNameFromId, id), GetPackageName(UnsafeNativeMethods.PackageFamilyNameFromId, id));
        }

        private delegate int PackageNameFromId(ref UnsafeNativeMethods.PackageId packageId, ref int length, StringBuilder name);

        private static string GetPackageName(PackageNameFromId nameFromId, UnsafeNativeMethods.PackageId id)
        {
            // The buffer holds 128 characters, and length tells the native call that size. A
            // non-zero result is thrown as a Win32Exception carrying that code; no retry with a
            // larger buffer is made.
            StringBuilder name = new StringBuilder(128);
            int length = name.Capacity;
            int error = nameFromId(ref id, ref length, name);
            if (error != 0)
                throw new Win32Exception(error);
            return name.ToString();
        }

        /// <summary>
        /// The manifest's processor architecture as the package id gives it; neutral when none.
        /// </summary>
        private static int GetArchitecture(string architecture)
        {
            // The match is case-sensitive, so "X64" or a missing attribute falls through to the
            // neutral value.
            switch (architecture)
            {
                case "x86": return 0;
                case "arm": return 5;
                case "x64": return 9;
                case "arm64": return 12;
                default: return 11;
            }
        }
    }

    public static class IisExpressHelper
    {
        public static string GetIisExpressPath(bool use64Bit)
        {
            // In a 32-bit process on 64-bit Windows, SpecialFolder.ProgramFiles also resolves to
            // the x86 folder, so both choices can give the same path.
            Environment.SpecialFolder programFiles = use64Bit ? Environment.SpecialFolder.ProgramFiles : Environment.SpecialFolder.ProgramFilesX86;
            return Path.Combine(Environment.GetFolderPath(programFiles), "IIS Express", "iisexpress.exe");
        }

        public static bool IsIisExpressInstalled
        {
            // Either copy of IIS Express counts as installed.
            get { return File.Exists(GetIisExpressPath(false)) || File.Exists(GetIisExpressPath(true)); }
        }
    }
}
