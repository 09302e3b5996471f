/*
 * Holds the folder tree for the picker: LoadAsync adds the drive's top folders, and Open selects a
 * folder and fetches its sub-folders when it has none yet. Both loads run through Load, which sets
 * IsBusy while waiting and shows a failure as an alert instead of throwing. SelectedFolder is set
 * only through Open, and the view reads it when Select is clicked.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using Qualeto.Connector.GoogleDrive.Model;
using Qualeto.Connector.GoogleDrive.Properties;
using ScannerVision.Client.Ui.Common;

namespace Qualeto.Connector.GoogleDrive.ViewModel
{
    /// <summary>
    /// The folder tree of the drive: its tops first, a folder's sub-folders when it is opened.
    /// </summary>
    public class SelectFolderViewModel : GoogleDriveViewModelBase
    {
        private bool _isBusy;
        private GoogleDriveFolder _selectedFolder;

        public SelectFolderViewModel(Window owner, GoogleDrive googleDrive, Action closeAction) : base(owner, googleDrive, closeAction)
        {
        }

        public ObservableCollection<GoogleDriveFolder> Folders { get; } = new ObservableCollection<GoogleDriveFolder>();

        public GoogleDriveFolder SelectedFolder
        {
            get => _selectedFolder;
            private set => SetNotifyingProperty(() => SelectedFolder, ref _selectedFolder, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            set => SetNotifyingProperty(() => IsBusy, ref _isBusy, value);
        }

        public string IsBusyContent => Resources.LOADING_FOLDERS;
        public string WindowCaption => Resources.SELECT_FOLDER_WINDOW_CAPTION;
        public string SelectCaption => Resources.SELECT_CAPTION;
        public string CancelCaption => Resources.CANCEL_CAPTION;

        /// <summary>
        /// async void suits the window's Loaded handler. Load catches every exception, so none
        /// escapes from here.
        /// </summary>
        public async void LoadAsync()
        {
            await Load(async () =>
            {
                foreach (var folder in await GoogleDrive.GetRootFoldersAsync())
                    Folders.Add(folder);
            });
        }

        /// <summary>Selects a folder and loads its sub-folders the first time it is opened.</summary>
        public async void Open(GoogleDriveFolder folder)
        {
            SelectedFolder = folder;
            // The check is on the child count, not on a loaded flag, so a folder whose load
            // returned no children is fetched again on each later open.
            if (folder != null && folder.Children.Count == 0)
                await Load(() => GoogleDrive.LoadChildrenAsync(folder));
        }

        /// <summary>
        /// IsBusy is cleared in finally, so the busy display ends after a failed load as well. The
        /// error text is shown as an alert with the window caption.
        /// </summary>
        private async System.Threading.Tasks.Task Load(Func<System.Threading.Tasks.Task> load)
        {
            IsBusy = true;
            try
            {
                await load();
            }
            catch (Exception ex)
            {
                TelerikWindowManager.Alert(WindowCaption, string.Format(Resources.LOADING_FOLDERS_ERROR, GetExceptionMessage(ex)));
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
