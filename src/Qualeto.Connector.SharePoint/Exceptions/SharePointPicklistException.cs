using System;

namespace Qualeto.Connector.SharePoint.Exceptions
{
    /// <summary>A list that a pick list is read from can't be found.</summary>
    public class SharePointPicklistException : Exception
    {
        /// <summary>
        /// Callers build the message from a resource text followed by the list title.
        /// </summary>
        public SharePointPicklistException(string message) : base(message)
        {
        }
    }
}
