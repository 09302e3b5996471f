/*
 * Code-behind hosting a RoslynPad C# editor. It picks the editor view model and creates a
 * RoslynHost that also loads the RoslynPad Windows assemblies. The host gets references built from
 * a list of types, and the TextEditor is registered as a document in that host. The document id
 * from that step is what the Unloaded handler closes, so the host must be initialised before the
 * control unloads.
 */
using System.IO;
using System.CodeDom.Compiler;
using System.Collections.Immutable;
using System.Management;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using RoslynPad.Roslyn;
using Qualeto.Connector.PowerSharp.PowerSharpHelpers;
using Qualeto.Connector.PowerSharp.ViewModels;
using RoslynPad.Editor;

namespace Qualeto.Connector.PowerSharp.Views
{
    /// <summary>
    /// Interaction logic for RoslynCodeEditor.xaml
    /// </summary>
    public partial class RoslynCodeEditor
    {
        private DocumentId _documentId;
        private RoslynHost _host;
        private EditorViewModelBase _viewModel;

        public RoslynCodeEditor(string applicationType)
        {
            InitializeComponent();
            InitializeModel(applicationType);
            InitializeRoslynHost();
            this.DataContext = _viewModel;
            Unloaded += (_, _) =>
            {
                _host.CloseDocument(_documentId);
            };
        }

        public void InitializeModel(string appType)
        {
            // Only connector application types create a view model; for any other type the
            // DataContext ends up null.
            if (appType.Contains(PowerSharpConstants.Connector))
                _viewModel = new ConnectorEditorViewModel(TextEditor);
        }

        private void InitializeRoslynHost()
        {
            _host = new RoslynHost(additionalAssemblies: new[]
                {
                    Assembly.Load("RoslynPad.Roslyn.Windows"),
                    Assembly.Load("RoslynPad.Editor.Windows"),
                }, 
                RoslynHostReferences.NamespaceDefault.With(
                    assemblyReferences: null,
                    references: null,
                    assemblies: null,
                    imports: null, 
                    types: new []
                    {
                        typeof(ScriptMetadataService),
                        typeof(XmlDocument), 
                        typeof(HttpClient), 
                        typeof(XDocument), 
                        typeof(object), 
                        typeof(Window),
                        typeof(CodeDomProvider),
                        typeof(ManagementClass),
                        typeof(System.Dynamic.DynamicObject)
                    }));
            // Uses the process's current directory as the working directory. The returned id
            // identifies this editor's document in the host.
            _documentId = TextEditor.Initialize(_host, new ClassificationHighlightColors(), Directory.GetCurrentDirectory(), string.Empty);
        }
    }
}
