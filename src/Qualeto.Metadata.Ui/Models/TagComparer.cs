using System;
using System.Collections.Generic;

namespace Qualeto.Metadata.Ui.Models
{
    /// <summary>
    /// Orders tags by name, ignoring case.
    /// </summary>
    public class TagComparer : IComparer<IMetadataItem>
    {
        public int Compare(IMetadataItem x, IMetadataItem y)
        {
            // A null item or null name sorts before any name.
            return string.Compare(x?.Name, y?.Name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
