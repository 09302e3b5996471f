/*
 * Code-behind of the folder dialog. Tree selection is passed to the view model, which loads
 * sub-folders on demand. OK closes with true only when a folder is selected, and Folder then gives
 * that folder's FolderPath.
 */
using System.Windows;
using Qualeto.Connector.SharePoint.Helpers;
using Qualeto.Connector.SharePoint.Interfaces;
using Qualeto.Connector.SharePoint.ViewModels;

namespace Qualeto.Connector.SharePoint.Views
{
    /// <summary>
    /// Picks a folder of a library; Folder is its path below the library's root.
    /// </summary>
    public partial class SharePointFolders
    {
        private readonly SharePointFoldersViewModel _viewModel;

        public SharePointFolders(Window owner, ISharepointAccessMethod accessMethod, string library)
        {
            InitializeComponent();
            Owner = owner;
            _viewModel = new SharePointFoldersViewModel(owner, accessMethod, library);
            DataContext = _viewModel;
        }

        public string Folder => _viewModel.SelectedFolder?.FolderPath;

        private void FolderSelected(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // A tree item that is not a SharePointFolder becomes null, which clears the selection.
            _viewModel.Select(e.NewValue as SharePointFolder);
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            DialogResult = _viewModel.SelectedFolder != null;
        }
    }
}
