/*
 * Code-behind of the folder picker, which drives SelectFolderViewModel. Loading the window fills
 * the top folders, and choosing a tree item selects that folder and opens it. Select closes the
 * dialog with true only for a folder that has an id, while the view model's close action sets
 * false. Closing the window disposes the view model.
 */
using System.Windows;
using Qualeto.Connector.GoogleDrive.Model;
using Qualeto.Connector.GoogleDrive.ViewModel;

namespace Qualeto.Connector.GoogleDrive.View
{
    /// <summary>
    /// Picks a folder of the drive; only a folder with an id (not the "shared" tops) can be selected.
    /// </summary>
    public partial class SelectFolderView
    {
        private readonly SelectFolderViewModel _viewModel;

        public SelectFolderView(Window owner, GoogleDrive googleDrive)
        {
            InitializeComponent();
            Owner = owner;
            _viewModel = new SelectFolderViewModel(owner, googleDrive, () => DialogResult = false);
            DataContext = _viewModel;
            Closed += (o, e) => _viewModel.Dispose();
        }

        public GoogleDriveFolder SelectedFolder => _viewModel.SelectedFolder;

        private void WindowLoaded(object sender, RoutedEventArgs e) => _viewModel.LoadAsync();

        private void FolderSelected(object sender, RoutedPropertyChangedEventArgs<object> e) => _viewModel.Open(e.NewValue as GoogleDriveFolder);

        private void SelectClick(object sender, RoutedEventArgs e)
        {
            // Nothing selected, or a selected folder without an id, leaves the dialog open.
            if (SelectedFolder?.Id != null)
                DialogResult = true;
        }
    }
}
