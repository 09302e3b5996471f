/*
 * Interfaces for a named metadata tag. Its Info holds the value, description, type and whether the
 * value is a file name. The editor form adds a settable duplicate flag.
 */
namespace Qualeto.Metadata.Ui.Models
{
    public interface IMetadataItem
    {
        string Name { get; }
        IMetadataItemInfo Info { get; }
    }

    public interface IMetadataItemInfo
    {
        string Value { get; set; }
        string Description { get; set; }
        bool IsValueFilename { get; }
        MetadataType Type { get; }
    }

    public interface IEditorMetadataItem : IMetadataItem
    {
        bool IsDuplicate { get; set; }
    }
}
