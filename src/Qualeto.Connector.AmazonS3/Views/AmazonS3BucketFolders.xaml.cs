/*
 * Shows the bucket's top-level folders as a tree and loads each folder's children when it is
 * expanded, through the settings view model handed to its view model. Select closes the dialog
 * with a true result, and the caller then reads Folder.
 */
using System.Windows;
using Qualeto.Connector.AmazonS3.Helpers;
using Qualeto.Connector.AmazonS3.ViewModels;
using Qualeto.Types;

namespace Qualeto.Connector.AmazonS3.Views
{
    /// <summary>
    /// Browses the folders of a bucket; Folder is the selected one's key prefix.
    /// </summary>
    public partial class AmazonS3BucketFolders
    {
        private readonly AmazonS3BucketFoldersViewModel _viewModel;

        internal AmazonS3BucketFolders(Window owner, ThreadSafeObservableCollection<AmazonS3BucketFolder> folders,
            AmazonS3SettingsControlViewModel settingsViewModel)
        {
            InitializeComponent();
            Owner = owner;
            _viewModel = new AmazonS3BucketFoldersViewModel(owner, folders) { SettingsViewModel = settingsViewModel };
            DataContext = _viewModel;
        }

        public string Folder => _viewModel.Folder;

        private async void FolderExpanded(object sender, RoutedEventArgs e)
        {
            // Expansion events bubble up from nested items, so the folder is taken from the data
            // context of the original source, not the sender.
            if ((e.OriginalSource as FrameworkElement)?.DataContext is AmazonS3BucketFolder folder)
                await _viewModel.GetSubFolders(folder);
        }

        private void SelectClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
