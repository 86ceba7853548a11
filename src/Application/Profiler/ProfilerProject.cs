/*
 * Reads and writes a profiler project as XML. Load builds a project from the root's Name
 * attribute, its StartInfo element and the LoadSymbols attribute of its Settings element. Save
 * writes that same shape back, so the two must change together. Both record the path they used in
 * FilePath.
 */
using System;
using System.IO;
using System.Xml.Linq;

namespace GaltaVan.Profiler
{
    public class ProjectSettings
    {
        /// <summary>
        /// The initializer runs once per instance, so changing DefaultSettings.LoadSymbols later
        /// does not affect projects that already exist.
        /// </summary>
        public SymbolLoad LoadSymbols { get; set; } = DefaultSettings.LoadSymbols;
    }

    /// <summary>
    /// A profiler project (.prfproj): its name, what it starts and its settings, kept as XML.
    /// </summary>
    public class ProfilerProject
    {
        public ProfilerProject(string name, ProfileProcessStartInfo startInfo)
        {
            Name = name;
            StartInfo = startInfo;
        }

        public string Name { get; set; }

        public string FilePath { get; private set; }

        public ProfileProcessStartInfo StartInfo { get; set; }

        public ProjectSettings Settings { get; } = new ProjectSettings();

        public static ProfilerProject Load(string filePath)
        {
            XElement root = XElement.Load(filePath);
            XElement startInfo = root.Element("StartInfo");
            // A missing Name attribute falls back to the file name without its extension, so
            // C:\p\App.prfproj gives App. A missing StartInfo element gives a default start info.
            ProfilerProject project = new ProfilerProject(
                (string)root.Attribute("Name") ?? Path.GetFileNameWithoutExtension(filePath),
                startInfo != null ? ProfileProcessStartInfo.FromXml(startInfo) : new ProfileProcessStartInfo());
            XAttribute loadSymbols = root.Element("Settings")?.Attribute("LoadSymbols");
            if (loadSymbols != null)
                project.Settings.LoadSymbols = (SymbolLoad)Enum.Parse(typeof(SymbolLoad), loadSymbols.Value);
            project.FilePath = filePath;
            return project;
        }

        public void Save(string filePath)
        {
            // LoadSymbols is written as its enum name, which is the text Load parses back.
            // StartInfo.ToXml is called directly, so StartInfo must not be null here.
            new XElement("ProfilerProject",
                new XAttribute("Name", Name ?? Path.GetFileNameWithoutExtension(filePath)),
                StartInfo.ToXml(),
                new XElement("Settings", new XAttribute("LoadSymbols", Settings.LoadSymbols))).Save(filePath);
            FilePath = filePath;
        }
    }

    public class ProfilerProjectEventArgs : EventArgs
    {
        public ProfilerProjectEventArgs(ProfilerProject project)
        {
            Project = project;
        }

        public ProfilerProject Project { get; }
    }
}
