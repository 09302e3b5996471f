/*
 * Backs the folder picker of one library. The constructor loads the library's top folders into
 * Folders. Selecting a folder loads its sub-folders the first time it is picked. Both loads go
 * through Try, so a failure is shown as an alert with the nested exception messages instead of
 * leaving the view model.
 */
using System;
using System.Windows;
using Qualeto.Connector.SharePoint.Helpers;
using Qualeto.Connector.SharePoint.Interfaces;
using Qualeto.Connector.SharePoint.Properties;
using Qualeto.Types;
using ScannerVision.Client.Ui.Common;
using ScannerVision.Client.Ui.Common.ViewModels;

namespace Qualeto.Connector.SharePoint.ViewModels
{
    /// <summary>
    /// The folders of a library: the top ones first, a folder's sub-folders when it is selected.
    /// </summary>
    public class SharePointFoldersViewModel : ViewModelBase
    {
        private readonly ISharepointAccessMethod _accessMethod;

        public SharePointFoldersViewModel(Window owner, ISharepointAccessMethod accessMethod, string library) : base(owner)
        {
            _accessMethod = accessMethod;
            Try(() => _accessMethod.LoadFolders(Folders, library, null));
        }

        public ThreadSafeObservableCollection<SharePointFolder> Folders { get; } = new ThreadSafeObservableCollection<SharePointFolder>();

        public SharePointFolder SelectedFolder { get; private set; }

        public string WindowCaption => Resources.FOLDERS_WINDOW_CAPTION;
        public string OkButtonCaption => Resources.OK_BUTTON;
        public string CancelButtonCaption => Resources.CANCEL_BUTTON;

        public void Select(SharePointFolder folder)
        {
            SelectedFolder = folder;
            // A null folder (selection cleared) clears SelectedFolder and loads nothing. A folder
            // that truly has no sub-folders keeps an empty SubFolders list, so it is queried again
            // each time it is selected.
            if (folder != null && folder.SubFolders.Count == 0)
                Try(() => _accessMethod.LoadFolders(folder.SpFolder, folder));
        }

        /// <summary>
        /// Catches every exception of the load and reports it with the main window caption, so a
        /// failed load leaves Folders as far as it got.
        /// </summary>
        private static void Try(Action load)
        {
            try
            {
                load();
            }
            catch (Exception ex)
            {
                TelerikWindowManager.Alert(Resources.MAIN_WINDOW_CAPTION, CommonFunctions.GetRecursiveInternalExceptionMessage(ex));
            }
        }
    }
}
