using System.Collections.ObjectModel;
using Microsoft.SharePoint.Client;

namespace Qualeto.Connector.SharePoint.Helpers
{
    /// <summary>A folder of a library, as the folder dialog shows it.</summary>
    public class SharePointFolder
    {
        public SharePointFolder(SharePointFolder parent, Folder folder)
        {
            Parent = parent;
            SpFolder = folder;
            // Name is read here, so the Folder must already have Name loaded.
            FolderName = folder.Name;
        }

        public SharePointFolder Parent { get; }

        public Folder SpFolder { get; }

        public string FolderName { get; }

        /// <summary>The path below the library's root folder, joined by '/'.</summary>
        public string FolderPath => Parent == null ? FolderName : Parent.FolderPath + "/" + FolderName;

        /// <summary>
        /// Starts empty. LoadFolders(Folder, SharePointFolder) adds to it.
        /// </summary>
        public ObservableCollection<SharePointFolder> SubFolders { get; } = new ObservableCollection<SharePointFolder>();
    }
}
