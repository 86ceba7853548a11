using System;

using GaltaVan.Mvvm;
using GaltaVan.NetMemProfiler.ViewModels;
using GaltaVan.Profiler.RealTime.Presenters;
using GaltaVan.Profiler.Remote;

namespace GaltaVan.Profiler.Settings
{
    /// <summary>
    /// Edits a profiler project's start and settings.
    /// </summary>
    public class SettingsEditorPresenter : IDisposable
    {
        public SettingsEditorPresenter(ISessionFileManager sessionFileManager, RemoteProfilingManager remoteProfilingManager,
            RealTimeSeriesFactoryManager realTimeSeriesFactoryManager, IDialogService messageBoxService, IFolderBrowserService folderBrowserService)
        {
        }

        public SettingsEditorViewModel ViewModel { get; } = new SettingsEditorViewModel();

        public ProfilerProject Project
        {
            get { return ViewModel.Project; }
            set
            {
                ViewModel.Project = value;
                ViewModel.Caption = value != null ? value.Name : null;
            }
        }

        public void Dispose()
        {
            ViewModel.Project = null;
        }
    }

    public interface IFolderBrowserService
    {
        string BrowseFolder(string initialFolder);
    }

    public class SettingsEditorViewModel : ViewModelBase
    {
        private ProfilerProject project;
        private string caption;

        public ProfilerProject Project
        {
            get { return project; }
            set { SetProperty(ref project, value); }
        }

        public string Caption
        {
            get { return caption; }
            set { SetProperty(ref caption, value); }
        }
    }
}
