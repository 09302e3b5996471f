/*
 * Editor view model for connector scripts. It fixes the metadata service name to
 * "ScriptMetadataService" and turns on the document-name and set-metadata flags with picklist off.
 * It adds a command that inserts a DocumentName reference.
 */
using System.Windows.Input;
using ICSharpCode.AvalonEdit;
using ScannerVision.Client.Ui.Common.ViewModels;

namespace Qualeto.Connector.PowerSharp.ViewModels
{
    public class ConnectorEditorViewModel : EditorViewModelBase
    {
        public ICommand InsertDocumentNameCommand { get; }

        public const string MetadataServiceType = "ScriptMetadataService";
        
        public ConnectorEditorViewModel(TextEditor codeEditor) : base(codeEditor, MetadataServiceType)
        {
            InsertDocumentNameCommand = new RelayCommand(InsertDocumentName);
            IsDocumentName = true;
            IsSetMetadata = true;
            IsPicklist = false;
        }

        private void InsertDocumentName(object obj)
        {
            // Goes through InsertText, so PowerShell scripts get
            // "$ScriptMetadataService.DocumentName;".
            InsertText($"{MetadataServiceType}.DocumentName;");
        }
    }
}
