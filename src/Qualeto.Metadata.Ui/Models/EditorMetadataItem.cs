/*
 * A tag for the editor: a name plus value info built from the constructor arguments. IsDuplicate
 * is its only settable member.
 */
namespace Qualeto.Metadata.Ui.Models
{
    public class EditorMetadataItem : IEditorMetadataItem
    {
        public EditorMetadataItem(string name, string value, bool isValueFilename, MetadataType type, string description)
        {
            Name = name;
            Info = new MetadataItemInfo(value, type, description, isValueFilename);
        }

        public string Name { get; }
        public IMetadataItemInfo Info { get; }
        public bool IsDuplicate { get; set; }
    }
}
