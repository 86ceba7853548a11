using System;
using System.Windows;
using GaltaVan.NetMemProfiler.ViewModels;

namespace GaltaVan.NetMemProfiler.Views
{
    /// <summary>
    /// Shows the projects tree and passes its selection to the view model's SelectedNodes.
    /// </summary>
    public partial class ProjectsView
    {
        public ProjectsView()
        {
            InitializeComponent();
        }

        private void OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            ProjectsViewModel viewModel = DataContext as ProjectsViewModel;
            if (viewModel == null)
                return;
            viewModel.SelectedNodes = tree.SelectedItem is ProjectTreeItem item
                ? new[] { item }
                : Array.Empty<ProjectTreeItem>();
        }
    }
}
