/*
 * Kinds of metadata tag, as kept in IMetadataItemInfo.Type.
 */
namespace Qualeto.Metadata.Ui.Models
{
    public enum MetadataType
    {
        Standard,
        Runtime,
        Global,
        Computed,
        Template,
        Connector,
        Question,
        File
    }
}
