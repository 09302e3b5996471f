/*
 * A named node of a folder tree with enumerable children.
 */
using System.Collections.Generic;

namespace Qualeto.Connector.SharePoint.Interfaces
{
    public interface IBrowseItem
    {
        string Name { get; }

        IEnumerable<IBrowseItem> Children { get; }
    }
}
