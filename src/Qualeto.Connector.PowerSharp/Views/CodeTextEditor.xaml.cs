/*
 * Code-behind hosting the script editor: it builds the editor view model from the application
 * type, marks the script as PowerShell and binds the model as DataContext.
 */
using System.Windows.Controls;
using RoslynPad.Editor;
using Qualeto.Connector.PowerSharp.ViewModels;

namespace Qualeto.Connector.PowerSharp.Views
{
    /// <summary>
    /// Interaction logic for CodeTextEditor.xaml
    /// </summary>
    public partial class CodeTextEditor
    {
        private EditorViewModelBase _viewModel;
        public CodeTextEditor(string appType)
        {
            InitializeComponent();
            InitializeModel(appType);
            DataContext = _viewModel;
        }

        /// <summary>
        /// appType must contain PowerSharpConstants.Connector; that is the only case that creates a
        /// view model, which the next line then uses.
        /// </summary>
        public void InitializeModel(string appType)
        {
            if (appType.Contains(PowerSharpConstants.Connector))
                _viewModel = new ConnectorEditorViewModel(TextEditor);

            // Fixed to PowerShell, so every inserted snippet gets the "$" prefix.
            _viewModel.ScriptType = PowerSharpConstants.PowerShell;
        }
    }
}
