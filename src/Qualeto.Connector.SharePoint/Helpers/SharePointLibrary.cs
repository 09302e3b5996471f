using System;

namespace Qualeto.Connector.SharePoint.Helpers
{
    /// <summary>A list or document library of the site.</summary>
    public class SharePointLibrary
    {
        /// <summary>
        /// GetLibraryList uses this to fetch the list by id rather than by title.
        /// </summary>
        public Guid Id { get; set; }

        public string Title { get; set; }

        /// <summary>The list's base type: GenericList or DocumentLibrary.</summary>
        public string Type { get; set; }
    }
}
