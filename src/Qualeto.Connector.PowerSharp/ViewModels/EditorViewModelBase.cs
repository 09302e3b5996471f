/*
 * Base view model for script editor panes. It holds the TextEditor and exposes commands that
 * insert calls on the metadata service object, at the caret or over the selection. Every snippet
 * starts with MetadataServiceType, e.g. "ScriptMetadataService.Log(\"\");". InsertText prefixes
 * "$" when ScriptType is PowerShell, turning the name into a PowerShell variable. The
 * IsSetMetadata, IsDocumentName and IsPicklist flags are plain settable properties, and the
 * captions come from resources.
 */
using System;
using System.Windows.Input;
using ICSharpCode.AvalonEdit;
using ScannerVision.Client.Ui.Common.ViewModels;

namespace Qualeto.Connector.PowerSharp.ViewModels
{
    public class EditorViewModelBase : ViewModelBase
    {
        public ICommand InsertParseExpressionCommand { get; }

        public ICommand InsertDebugCommand { get; }

        public ICommand InsertLogCommand { get; }

        public ICommand InsertWarningCommand { get; }

        public ICommand InsertErrorCommand { get; }

        public TextEditor CodeEditor { get; }

        public bool IsSetMetadata { get; set; }

        public bool IsDocumentName { get; set; }

        public bool IsPicklist { get; set; }

        public string MetadataServiceType { get; set; }

        public string ScriptType { get; set; }

        /// <summary>
        /// Passes no owner window to the base. The commands are built once here and bound to the
        /// public Insert methods.
        /// </summary>
        public EditorViewModelBase(TextEditor codeEditor, string metadataServiceType) : base(null)
        {
            CodeEditor = codeEditor;
            MetadataServiceType = metadataServiceType;
            InsertParseExpressionCommand = new RelayCommand(InsertParseExpression);
            InsertDebugCommand = new RelayCommand(InsertDebug);
            InsertLogCommand = new RelayCommand(InsertLog);
            InsertWarningCommand = new RelayCommand(InsertWarning);
            InsertErrorCommand = new RelayCommand(InsertError);
        }

        public void InsertError(object obj)
        {
            InsertText($"{MetadataServiceType}.Error(\"\");");
        }
        public void InsertWarning(object obj)
        {
            InsertText($"{MetadataServiceType}.Warning(\"\");");
        }

        public void InsertLog(object obj)
        {
            InsertText($"{MetadataServiceType}.Log(\"\");");
        }

        public void InsertDebug(object obj)
        {
            InsertText($"{MetadataServiceType}.Debug(\"\");");
        }

        /// <summary>
        /// Virtual so a subclass can change the parse-expression snippet; the other inserts are not
        /// overridable.
        /// </summary>
        protected virtual void InsertParseExpression(object obj)
        {
            InsertText($"{MetadataServiceType}.ParseExpression(\"[]\");");
        }

        public void InsertText(string text)
        {
            // Compared case-insensitively and culture-invariantly. With ScriptType set to the
            // PowerShell constant, InsertLog in the connector editor yields
            // "$ScriptMetadataService.Log(\"\");".
            if (string.Compare(ScriptType, PowerSharpConstants.PowerShell, StringComparison.InvariantCultureIgnoreCase) == 0)
                text = "$" + text;

            // With no selection the text goes in at the caret offset; otherwise the selected range
            // is replaced by it.
            if (CodeEditor.TextArea.Selection.IsEmpty)
                CodeEditor.Document.Insert(CodeEditor.TextArea.Caret.Offset, text);
            else
                CodeEditor.Document.Replace(CodeEditor.SelectionStart, CodeEditor.SelectionLength, text);
        }

        public string SaveButtonCaption => Properties.Resources.SAVE_BUTTON;

        public string ExecuteButtonCaption => Properties.Resources.EXECUTE_BUTTON;

        public string InsertButtonCaption => Properties.Resources.INSERT_BUTTON;

        public string SaveButtonTooltip => Properties.Resources.SAVE_SCRIPT_TOOLTIP;

        public string ExecuteButtonTooltip => Properties.Resources.EXECUTE_SCRIPT_TOOLTIP;
    }
}
