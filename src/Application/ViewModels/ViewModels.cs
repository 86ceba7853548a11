using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using GaltaVan.Mvvm;
using GaltaVan.Profiler;
using GaltaVan.Profiler.Memory;

namespace GaltaVan.NetMemProfiler.ViewModels
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The compiler supplies propertyName from the calling property, so setters pass only the
        /// field and the value.
        /// </summary>
        protected void SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Uses object.Equals, so assigning an equal value raises nothing. For a reference type
            // that does not override Equals, a new instance with the same contents still counts as
            // a change.
            if (!Equals(field, value))
            {
                field = value;
                // Raised after the field is assigned, so handlers read the new value.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    public class ProfilerApplicationViewModel : ViewModelBase
    {
    }

    /// <summary>
    /// The application's commands inside Visual Studio, and the session document that is active.
    /// </summary>
    public class VsProfilerApplicationViewModel : ProfilerApplicationViewModel
    {
        private SessionDocumentViewModel activeDocument;

        public static VsProfilerApplicationViewModel Create()
        {
            return new VsProfilerApplicationViewModel();
        }

        public NewCommandData StartVsProjectCommandData { get; set; }
        public NewCommandData DebugVsProjectCommandData { get; set; }
        public NewCommandData StartSelectedVsProjectCommandData { get; set; }
        public NewCommandData DebugSelectedVsProjectCommandData { get; set; }
        public NewCommandData StartSelectedVsWebProjectCommandData { get; set; }
        public NewCommandData DebugSelectedVsWebProjectCommandData { get; set; }
        public NewCommandData StartProjectActiveCommandData { get; set; }

        public SessionDocumentViewModel ActiveDocument
        {
            get { return activeDocument; }
            set { SetProperty(ref activeDocument, value); }
        }
    }

    /// <summary>
    /// What a session document shows.
    /// </summary>
    public class SessionDocumentViewModel : ViewModelBase
    {
        private string title;
        private ActiveSessionState state;
        private bool active;

        public string Title
        {
            get { return title; }
            set { SetProperty(ref title, value); }
        }

        public ActiveSessionState State
        {
            get { return state; }
            set { SetProperty(ref state, value); }
        }

        /// <summary>
        /// The collection itself never changes. Changes to it are reported by the collection, not
        /// by PropertyChanged.
        /// </summary>
        public ObservableCollection<SnapshotHeader> Snapshots { get; } = new ObservableCollection<SnapshotHeader>();

        public bool Active
        {
            get { return active; }
            set { SetProperty(ref active, value); }
        }
    }

    public class ProjectTreeItem
    {
        public ProjectTreeItem(string name, object data)
        {
            Name = name;
            Data = data;
        }

        public string Name { get; }
        public object Data { get; }
        /// <summary>
        /// Get-only like Snapshots, so tree changes arrive as collection notifications.
        /// </summary>
        public ObservableCollection<ProjectTreeItem> Children { get; } = new ObservableCollection<ProjectTreeItem>();
    }

    public class ProjectsViewModel : ViewModelBase
    {
        private ICollection selectedNodes;

        public ObservableCollection<ProjectTreeItem> Nodes { get; } = new ObservableCollection<ProjectTreeItem>();

        public ICollection SelectedNodes
        {
            get { return selectedNodes; }
            // Assigning a new ICollection with the same items still raises PropertyChanged, unless
            // its type overrides Equals.
            set { SetProperty(ref selectedNodes, value); }
        }
    }

    /// <summary>
    /// A profiler project as a host wraps it for its own project system.
    /// </summary>
    public class ProjectWrapper
    {
        public ProjectWrapper(ProfilerProject project)
        {
            Project = project;
        }

        public ProfilerProject Project { get; }
    }
}
