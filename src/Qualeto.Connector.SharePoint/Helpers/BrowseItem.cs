using System.Collections.Generic;
using Qualeto.Connector.SharePoint.Interfaces;

namespace Qualeto.Connector.SharePoint.Helpers
{
    /// <summary>A folder handed to the host's folder picker; its children load when they are enumerated.</summary>
    public class BrowseItem : IBrowseItem
    {
        public BrowseItem(string name, IEnumerable<IBrowseItem> children)
        {
            Name = name;
            // Children is kept as given and not copied. A lazy sequence runs again on each
            // enumeration.
            Children = children;
        }

        public string Name { get; }

        public IEnumerable<IBrowseItem> Children { get; }
    }
}
