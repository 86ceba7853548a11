using System.Linq;

using GaltaVan.NetMemProfiler.ViewModels;
using GaltaVan.Profiler;

namespace GaltaVan.NetMemProfiler.Presenters
{
    /// <summary>
    /// Keeps the projects tree in step with the application's loaded projects.
    /// </summary>
    public class ProjectsPresenter
    {
        private readonly ProfilerApplicationImpl application;

        public ProjectsPresenter(ProfilerApplicationImpl application)
        {
            this.application = application;
            application.ProjectLoaded += (sender, e) => ViewModel.Nodes.Add(new ProjectTreeItem(e.Project.Name, e.Project));
            application.ProjectUnloaded += (sender, e) =>
            {
                ProjectTreeItem node = ViewModel.Nodes.FirstOrDefault(n => n.Data == e.Project);
                if (node != null)
                    ViewModel.Nodes.Remove(node);
            };
        }

        public ProjectsViewModel ViewModel { get; } = new ProjectsViewModel();

        /// <summary>
        /// The project of the first selected node; when none is selected, the active project if
        /// useActiveProject is set, else null.
        /// </summary>
        public ProfilerProject GetSelectedProject(bool useActiveProject)
        {
            ProfilerProject selected = ViewModel.SelectedNodes?.OfType<ProjectTreeItem>().Select(n => n.Data).OfType<ProfilerProject>().FirstOrDefault();
            return selected ?? (useActiveProject ? application.ActiveProject : null);
        }
    }
}
