/*
 * A named metadata entry whose value, type, description and filename flag are held in an info
 * object. Equality and hash code depend on Name alone, by exact ordinal comparison.
 */
using System;

namespace Qualeto.Metadata.Ui.Models
{
    public class MetadataItem : IEquatable<MetadataItem>, IMetadataItem
    {
        public MetadataItem(string name, string value, MetadataType type = MetadataType.Standard, string description = "",
            bool isValueFilename = false)
        {
            Name = name;

            Info = new MetadataItemInfo(
                value,
                type,
                description,
                isValueFilename
            );
        }
        public MetadataItem(string name, IMetadataItemInfo info)
        {
            Name = name;

            Info = info;
        }
        /// <summary>
        /// The runtime flag picks Runtime over Standard as the type.
        /// </summary>
        public static IMetadataItem StandardItem(string name, string value, bool isRuntime, string description = "",
            bool isValueFilename = false)
        {
            return new MetadataItem(name, value, isRuntime ? MetadataType.Runtime : MetadataType.Standard, description, isValueFilename);
        }

        /// <summary>
        /// Keep Name unchanged while the item sits in a hash-based collection, since the hash code
        /// is taken from it.
        /// </summary>
        public string Name { get; set; }
        public IMetadataItemInfo Info { get; }

        public bool Equals(MetadataItem other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // Items with the same name are equal even when their values or types differ.
            return Name == other.Name;
        }
        public override bool Equals(object obj)
        {
            return Equals(obj as MetadataItem);
        }
        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }
    }

}
