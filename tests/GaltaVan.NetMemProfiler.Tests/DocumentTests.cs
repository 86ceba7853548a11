/*
 * Tests profiler projects and session documents. A project saved to a .prfproj file loads back
 * with its start settings and becomes the active project. Assigning views moves the active
 * document and raises CurrentViewChanged. The property objects list the settings page GUIDs
 * through the COM ISpecifyPropertyPages interface, and GetPages copies that GUID array into
 * managed memory.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

using GaltaVan.NetMemProfiler.Presenters;
using GaltaVan.NetMemProfiler.VsIntegration;
using GaltaVan.Profiler;
using Microsoft.VisualStudio.OLE.Interop;
using Xunit;

namespace GaltaVan.NetMemProfiler.Tests
{
    public class DocumentTests
    {
        /// <summary>
        /// The page order expected from session documents and projects. Assert.Equal compares these
        /// five option pages element by element.
        /// </summary>
        private static readonly Guid[] SettingsPages =
        {
            typeof(ProfilingLevelOptionsDialogPage).GUID,
            typeof(InstanceTrackingOptionsDialogPage).GUID,
            typeof(GeneralOptionsDialogPage).GUID,
            typeof(LaunchOptionsDialogPage).GUID,
            typeof(CallStackSettingsDialogPage).GUID,
        };

        [Fact]
        public void AProjectSavedAndLoadedBackKeepsItsNameAndStart()
        {
            var app = TestSupport.CreateApplication();
            var start = new ProfileProcessStartInfo(ProfilingType.Managed, "/bin/app") { ProgramArguments = "-x", WorkingDirectory = "/tmp", AllowedProcesses = AllowedProcess.AllDescendants };
            var project = new ProfilerProject("Sample", start);
            project.Settings.LoadSymbols = SymbolLoad.Disable;
            string folder = TestSupport.CreateFolder();
            project.Save(Path.Combine(folder, "sample.prfproj"));

            ProfilerProject loaded = app.LoadProject(Path.Combine(folder, "sample.prfproj"));

            Assert.Equal("Sample", loaded.Name);
            Assert.Equal(ProfilingType.Managed, loaded.StartInfo.ProfilingType);
            Assert.Equal("/bin/app", loaded.StartInfo.ProgramPath);
            Assert.Equal("-x", loaded.StartInfo.ProgramArguments);
            Assert.Equal("/tmp", loaded.StartInfo.WorkingDirectory);
            Assert.Equal(AllowedProcess.AllDescendants, loaded.StartInfo.AllowedProcesses);
            Assert.Equal(SymbolLoad.Disable, loaded.Settings.LoadSymbols);
            Assert.Same(loaded, app.ActiveProject);
            Assert.Same(loaded, app.ProjectsPresenter.ViewModel.Nodes.Single().Data);
            // A missing project file surfaces as FileNotFoundException, not as a null result.
            Assert.Throws<FileNotFoundException>(() => app.LoadProject(Path.Combine(folder, "missing.prfproj")));
        }

        [Fact]
        public void AssigningTheCurrentViewMovesTheActiveDocument()
        {
            var app = TestSupport.CreateApplication();
            var first = new ProfilerMainPresenter(app);
            var second = new ProfilerMainPresenter(app);
            int changes = 0;
            app.CurrentViewChanged += (sender, e) => changes++;

            app.AssignCurrentView(first);
            app.AssignCurrentView(second);
            // Assigning the view that is already current raises no event, so three assignments
            // give two changes.
            app.AssignCurrentView(second);

            Assert.Equal(2, changes);
            Assert.Same(second, app.CurrentView);
            Assert.False(first.DocumentModel.Active);
            Assert.True(second.DocumentModel.Active);
            Assert.Same(second.DocumentModel, app.ViewModel.ActiveDocument);

            // Closing a view that is not current leaves the current view and the change count
            // alone. Closing the current one clears both CurrentView and ActiveDocument and raises
            // the third change.
            app.ViewClosed(first);
            Assert.Same(second, app.CurrentView);
            app.ViewClosed(second);
            Assert.Null(app.CurrentView);
            Assert.Null(app.ViewModel.ActiveDocument);
            Assert.Equal(3, changes);
        }

        [Fact]
        public void SessionDocumentsOfferTheSettingsPagesOnlyWithASession()
        {
            var app = TestSupport.CreateApplication();
            var presenter = new ProfilerMainPresenter(app);
            var properties = new ProfilerMainViewProperties(presenter);

            Assert.Equal("(none)", properties.Name);
            Assert.Empty(GetPages(properties));

            app.CreateLocalSession(null, new ProfileProcessStartInfo(ProfilingType.TestRunner, (string)null), null, null, "Tests", presenter.Comparison, false, null);

            Assert.Equal("Tests", properties.Name);
            Assert.Equal(SettingsPages, GetPages(properties));
        }

        [Fact]
        public void ProjectsOfferTheSettingsPagesInOrder()
        {
            var project = new ProfilerProject("Sample", new ProfileProcessStartInfo(ProfilingType.Managed, "/bin/app"));

            Assert.Equal(SettingsPages, GetPages(new ProjectProperties(project)));
            // A PropertyPagesObject with no project offers just the General page, the one that
            // holds the default symbol loading.
            Assert.Equal(new[] { typeof(GeneralOptionsDialogPage).GUID }, GetPages(new PropertyPagesObject()));
        }

        private static Guid[] GetPages(ISpecifyPropertyPages properties)
        {
            // CAUUID receives a count and a pointer to a block of cElems GUIDs. The one-element
            // array is the out parameter shape that GetPages takes.
            CAUUID[] pages = new CAUUID[1];
            properties.GetPages(pages);
            // Each GUID is 16 bytes, so element i sits at pElems plus i*16. For cElems 5, the
            // reads start at offsets 0, 16, 32, 48 and 64.
            Guid[] result = Enumerable.Range(0, (int)pages[0].cElems)
                .Select(i => Marshal.PtrToStructure<Guid>(new IntPtr(pages[0].pElems.ToInt64() + i * 16))).ToArray();
            // The block is COM task memory left to the caller, so it is freed with FreeCoTaskMem
            // once copied.
            Marshal.FreeCoTaskMem(pages[0].pElems);
            return result;
        }
    }
}
