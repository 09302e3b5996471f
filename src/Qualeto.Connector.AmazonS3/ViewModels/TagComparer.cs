/*
 * Orders metadata items by Name with ordinal, case-insensitive comparison, so "Tag" equals "tag";
 * a null Name sorts first.
 */
using Qualeto.Metadata.Ui.Models;
using System;
using System.Collections.Generic;

namespace Qualeto.Connector.AmazonS3.ViewModels
{
    class TagComparer : IComparer<IMetadataItem>
    {
        int IComparer<IMetadataItem>.Compare(IMetadataItem x, IMetadataItem y)
        {
            return String.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
