/*
 * The operations a signed-in connection to a site offers: its client context and credentials,
 * filling caller-supplied collections with libraries, column choices and folders, and returning a
 * library's folder tree as browse items.
 */
using System.Collections.Generic;
using System.Net;
using Microsoft.SharePoint.Client;
using Qualeto.Connector.SharePoint.Helpers;
using Qualeto.Types;

namespace Qualeto.Connector.SharePoint.Interfaces
{
    /// <summary>A signed-in way to read and write one SharePoint site.</summary>
    public interface ISharepointAccessMethod
    {
        ClientContext Context { get; }

        ICredentials Credentials { get; set; }

        void LoadLibraries(ICollection<SharePointLibrary> libraries);

        void LoadColumnChoices(SharePointLibrary selectedMappingLibrary, IEnumerable<SharePointLibraryField> sharePointLibraryFields, string libraryTitle,
            IList<SharePointLibraryField> fields);

        /// <summary>
        /// The connector's GetFolders calls this with the destination library title, on an access
        /// method built for the design-time URL.
        /// </summary>
        IEnumerable<IBrowseItem> LoadFolders(string libraryTitle);

        void LoadFolders(Folder folder, SharePointFolder sharePointFolder);

        void LoadFolders(ThreadSafeObservableCollection<SharePointFolder> sharePointFolders, string libraryTitle, string currentPath);
    }
}
