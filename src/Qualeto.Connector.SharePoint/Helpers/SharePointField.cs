using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Client;

namespace Qualeto.Connector.SharePoint.Helpers
{
    /// <summary>A column of a list, with the values a choice column offers.</summary>
    public class SharePointField
    {
        public Guid Id { get; set; }

        public string Title { get; set; }

        public string InternalName { get; set; }

        public FieldType FieldType { get; set; }

        /// <summary>
        /// Filled only for Choice and MultiChoice columns. It stays empty for other columns, and
        /// also when reading the choices fails.
        /// </summary>
        public List<string> Items { get; } = new List<string>();
    }
}
