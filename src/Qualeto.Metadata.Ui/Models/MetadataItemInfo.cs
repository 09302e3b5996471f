/*
 * Holds a metadata value, description and filename flag, all changeable, and a type fixed at
 * construction that defaults to Standard.
 */
namespace Qualeto.Metadata.Ui.Models
{
    public class MetadataItemInfo : IMetadataItemInfo
    {
        private readonly MetadataType _type;

        public MetadataItemInfo(string value, MetadataType type = MetadataType.Standard, string description = "",
            bool isValueFilename = false)
        {
            Value = value;
            _type = type;
            Description = description;
            IsValueFilename = isValueFilename;
        }

        public string Description { get; set; }

        public string Value { get; set; }

        public bool IsValueFilename { get; set; }
        public MetadataType Type => _type;
    }
}
