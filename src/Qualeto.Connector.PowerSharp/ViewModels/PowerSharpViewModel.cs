/*
 * Backs the PowerSharp setup window. It copies settings into editable collections, hosts a C# or
 * PowerShell code editor, and writes everything back to the same settings object on Save. A run
 * sets the static script metadata from the test document and questions, copies the reference
 * lists, and runs the script on a worker thread. Output is posted back to the UI thread through
 * the context captured at the start of the run. Content must be created, by InitialiseCsScript or
 * a script type change, before anything that uses Editor, and Modified is cleared only by Save.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Qualeto.Connector.PowerSharp.Models;
using Qualeto.Connector.PowerSharp.PowerSharpHelpers;
using Qualeto.Connector.PowerSharp.PowerShellExtentions;
using Qualeto.Connector.PowerSharp.Properties;
using Qualeto.Connector.PowerSharp.RoslynExtentions;
using Qualeto.Connector.PowerSharp.Views;
using Qualeto.Question.Models;
using Qualeto.Question.Views;
using ScannerVision.Client.Ui.Common;
using ScannerVision.Client.Ui.Common.ViewModels;
using Telerik.Windows.Controls;

namespace Qualeto.Connector.PowerSharp.ViewModels
{
    /// <summary>
    /// The PowerSharp setup window: script, references, test document, questions and the script run.
    /// </summary>
    public class PowerSharpViewModel : ViewModelBase
    {
        /// <summary>
        /// The default script type when the settings have none, and the name matched in ScriptTypes
        /// and ScriptFileTypes.
        /// </summary>
        private const string CSharp = "C#";
        private readonly PowerSharpConnectorSettings _settings;
        /// <summary>
        /// Captured on the calling thread when a run starts, so output from the worker thread is
        /// added on that thread.
        /// </summary>
        private SynchronizationContext _context;
        private FrameworkElement _content;
        private string _scriptType;
        private string _scriptFilePath;
        private string _testDocument;
        private ConnectorQuestion _selectedQuestion;
        /// <summary>
        /// A new source is made for each run; Stop passes it to the C# engine, and the C# run also
        /// hands its token to the script's globals.
        /// </summary>
        private CancellationTokenSource _cancellation;
        private ScriptingEngine _scriptingEngine;
        private PowerShellEngine _powerShellEngine;
        /// <summary>
        /// Gates the Execute and Stop commands. It is set before the worker starts and reset in
        /// that worker's finally.
        /// </summary>
        private bool _isExecuting;

        public PowerSharpViewModel(Window owner, PowerSharpConnectorSettings settings) : base(owner)
        {
            _settings = settings;
            _scriptType = string.IsNullOrEmpty(settings.ScriptType) ? CSharp : settings.ScriptType;
            _scriptFilePath = settings.ScriptFilePath;
            _testDocument = settings.TestDocument;
            // The display name is the first known assembly name whose queried path equals the
            // stored path, ignoring case. With no match, the path itself is shown as the name.
            foreach (var path in settings.FrameworkReferences)
                FrameworkReferences.Add(new ReferencedAssembly { Name = Assemblies.GetAssemblyNames().FirstOrDefault(n =>
                    string.Equals(Assemblies.QueryAssemblyInfo(n), path, StringComparison.OrdinalIgnoreCase)) ?? path, AssemblyPath = path, IsSelected = true });
            foreach (var path in settings.ExternalReferences)
                ExternalReferences.Add(path);
            foreach (var question in settings.ConnectorQuestions)
                Questions.Add(question);
            // Fills the drive list that BrowseFile checks, so it runs before any browse command
            // can be used.
            GroupPolicyDrive.PopulateDrivesToFilter();

            ExecuteScriptCommand = new RelayCommand(ExecuteScript, o => !_isExecuting);
            StopCommand = new RelayCommand(o => Stop(), o => _isExecuting);
            AvailableTagsInsertCommand = new RelayCommand(InsertTag);
            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(o => CancelledEvent?.Invoke(this, EventArgs.Empty));
            AddFrameworkReferenceCommand = new RelayCommand(AddFrameworkReference);
            AddExternalReferenceCommand = new RelayCommand(AddExternalReference);
            RemoveExternalReferencesCommand = new RelayCommand(RemoveExternalReferences, o => SelectedExternalReferences.Count > 0);
            ClearExternalReferencesCommand = new RelayCommand(ClearExternalReferences, o => ExternalReferences.Count > 0);
            ClearCodeCommand = new RelayCommand(ClearCode);
            BrowseScriptFileCommand = new RelayCommand(o => ScriptFilePath = BrowseFile(ScriptFileFilter) ?? ScriptFilePath);
            BrowseTestDocumentCommand = new RelayCommand(o => TestDocument = BrowseFile("*.*|*.*") ?? TestDocument);
            AddQuestionCommand = new RelayCommand(AddQuestion);
            EditQuestionCommand = new RelayCommand(EditQuestion, o => SelectedQuestion != null);
            DeleteQuestionCommand = new RelayCommand(DeleteQuestion, o => SelectedQuestion != null);
            // Up needs an index above 0 and Down an index below the last, so MoveQuestion never
            // leaves the list. With three questions, the one at index 2 can only move up.
            MoveUpCommand = new RelayCommand(o => MoveQuestion(-1), o => SelectedQuestion != null && Questions.IndexOf(SelectedQuestion) > 0);
            MoveDownCommand = new RelayCommand(o => MoveQuestion(1), o => SelectedQuestion != null && Questions.IndexOf(SelectedQuestion) < Questions.Count - 1);
        }

        public event EventHandler SavedEvent;
        public event EventHandler CancelledEvent;

        /// <summary>
        /// Set by any edit and cleared only by Save.
        /// </summary>
        public bool Modified { get; private set; }

        public FrameworkElement Content
        {
            get => _content;
            private set => SetNotifyingProperty(() => Content, ref _content, value);
        }

        public string[] ScriptTypes { get; } = { CSharp, PowerSharpConstants.PowerShell };

        /// <summary>
        /// Maps each script type to its file extensions. It is used to check a chosen script file
        /// and to build the browse filter.
        /// </summary>
        public ScriptType[] ScriptFileTypes { get; } =
        {
            new ScriptType { Name = CSharp, Extentions = new[] { ".csx", ".cs" } },
            new ScriptType { Name = PowerSharpConstants.PowerShell, Extentions = new[] { ".ps1" } }
        };

        public string ScriptType
        {
            get => _scriptType;
            // The choice is read as soon as Confirm returns, so only a Yes that has run by then
            // switches the type. Switching clears the script file and opens an empty editor of the
            // new type. The property change is raised in both cases, so a control bound to it
            // falls back to the old type after No.
            set
            {
                if (value == _scriptType) return;
                var change = false;
                TelerikWindowManager.Confirm(Resources.MAIN_WINDOW_CAPTION, Resources.CHANGE_SCRIPT_TYPE_CAPTION,
                    () => change = true, () => { }, Owner, Resources.YES_BUTTON, Resources.NO_BUTTON);
                if (change)
                {
                    _scriptType = value;
                    ScriptFilePath = null;
                    CreateEditor("");
                    Modified = true;
                }
                OnPropertyChanged(nameof(ScriptType));
            }
        }

        public string ScriptFilePath
        {
            get => _scriptFilePath;
            set
            {
                // The extension is lowercased before matching. For example, "Run.PS1" matches
                // ".ps1" and so the PowerShell type; chosen while the type is C#, it raises an
                // alert and the old path stays.
                var type = ScriptFileTypes.FirstOrDefault(t => t.Extentions.Contains(Path.GetExtension(value ?? "").ToLowerInvariant()));
                if (!string.IsNullOrEmpty(value) && type?.Name != ScriptType)
                {
                    TelerikWindowManager.Alert(Resources.MAIN_WINDOW_CAPTION, string.Format(Resources.INVALID_SCRIPT_FILE_CAPTION, value, ScriptType), Owner);
                    return;
                }
                SetNotifyingProperty(() => ScriptFilePath, ref _scriptFilePath, value);
                Modified = true;
                // An existing file's text replaces what is in the editor, which needs Content to
                // exist already. A null or missing path leaves the editor as it is.
                if (File.Exists(value)) Editor.Text = File.ReadAllText(value);
            }
        }

        public string TestDocument
        {
            get => _testDocument;
            set
            {
                SetNotifyingProperty(() => TestDocument, ref _testDocument, value);
                Modified = true;
            }
        }

        public ObservableCollection<ReferencedAssembly> FrameworkReferences { get; } = new ObservableCollection<ReferencedAssembly>();
        public ObservableCollection<string> ExternalReferences { get; } = new ObservableCollection<string>();
        public ObservableCollection<object> SelectedExternalReferences { get; } = new ObservableCollection<object>();
        public ObservableCollection<ScriptOutputItem> OutputItems { get; } = new ObservableCollection<ScriptOutputItem>();
        public ObservableCollection<ConnectorQuestion> Questions { get; } = new ObservableCollection<ConnectorQuestion>();

        public ConnectorQuestion SelectedQuestion
        {
            get => _selectedQuestion;
            set => SetNotifyingProperty(() => SelectedQuestion, ref _selectedQuestion, value);
        }

        public ICommand ExecuteScriptCommand { get; }
        public ICommand StopCommand { get; }
        public ICommand AvailableTagsInsertCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand AddFrameworkReferenceCommand { get; }
        public ICommand AddExternalReferenceCommand { get; }
        public ICommand RemoveExternalReferencesCommand { get; }
        public ICommand ClearExternalReferencesCommand { get; }
        public ICommand ClearCodeCommand { get; }
        public ICommand BrowseScriptFileCommand { get; }
        public ICommand BrowseTestDocumentCommand { get; }
        public ICommand AddQuestionCommand { get; }
        public ICommand EditQuestionCommand { get; }
        public ICommand DeleteQuestionCommand { get; }
        public ICommand MoveUpCommand { get; }
        public ICommand MoveDownCommand { get; }

        public string ShowQuestionsCaption => Resources.SHOW_QUESTIONS;
        public string HideQuestionsCaption => Resources.HIDE_QUESTIONS;
        public string WindowCaption => Resources.MAIN_WINDOW_CAPTION;
        public string SaveButtonCaption => Resources.SAVE_BUTTON;
        public string CancelButtonCaption => Resources.CANCEL_BUTTON;
        public string ExecuteButtonCaption => Resources.EXECUTE_BUTTON;
        public string ExecuteButtonTooltip => Resources.EXECUTE_SCRIPT_TOOLTIP;
        public string StopButtonTooltip => Resources.STOP_EXECUTE_TOOLTIP;
        public string SaveButtonTooltip => Resources.SAVE_SCRIPT_TOOLTIP;
        public string AddButtonCaption => Resources.ADD_BUTTON;
        public string RemoveButtonCaption => Resources.REMOVE_BUTTON;
        public string ClearButtonCaption => Resources.CLEAR_BUTTON;
        public string ScriptTypeCaption => Resources.SCRIPT_TYPE;
        public string ScriptFileCaption => Resources.SCRIPT_FILE;
        public string TestFileCaption => Resources.TEST_FILE;
        public string FrameworkReferencesCaption => Resources.FRAMEWORK_REFERENCES;
        public string ExternalReferencesCaption => Resources.EXTERNAL_REFERENCES;
        public string QuestionsCaption => Resources.QUESTIONS_METADATA;
        public string TimeCaption => Resources.TIME_CAPTION;
        public string LevelCaption => Resources.LEVEL_CAPTION;
        public string MessageCaption => Resources.MESSAGE_CAPTION;
        public string OutputCaption => Resources.OUTPUT_CAPTION;
        public string SettingsCaption => Resources.SETTING_CAPTION;
        public string AddQuestionTooltip => Resources.TOOLTIP_ADD_QUESTION;
        public string EditQuestionTooltip => Resources.TOOLTIP_EDIT_QUESTION;
        public string DeleteQuestionTooltip => Resources.TOOLTIP_DELETE_QUESTION;
        public string MoveUpTooltip => Resources.TOOLTIP_MOVEUP;
        public string MoveDownTooltip => Resources.TOOLTIP_MOVEDOWN;

        /// <summary>
        /// Valid only after CreateEditor has set Content.
        /// </summary>
        private EditorViewModelBase EditorModel => (EditorViewModelBase)Content.DataContext;

        private ICSharpCode.AvalonEdit.TextEditor Editor => EditorModel.CodeEditor;

        /// <summary>
        /// Only the current type's entry goes into the filter: for C# it reads "C#|*.csx;*.cs", and
        /// for PowerShell it is that type's name followed by "|*.ps1".
        /// </summary>
        private string ScriptFileFilter => string.Join("|", ScriptFileTypes.Where(t => t.Name == ScriptType)
            .Select(t => t.Name + "|" + string.Join(";", t.Extentions.Select(e => "*" + e))));

        /// <summary>
        /// Opens the editor for the script type, with the script file's text or the inline script.
        /// </summary>
        public void InitialiseCsScript()
        {
            // An existing script file takes priority over the script text stored in the settings.
            CreateEditor(File.Exists(_settings.ScriptFilePath) ? File.ReadAllText(_settings.ScriptFilePath) : _settings.PowerSharpScript);
        }

        private void CreateEditor(string text)
        {
            // Each call builds a new editor and a new view model. The TextChanged handler is
            // attached after the text is set, so loading the text does not mark the window
            // Modified.
            Content = ScriptType == PowerSharpConstants.PowerShell
                ? new CodeTextEditor(PowerSharpConstants.Connector)
                : new RoslynCodeEditor(PowerSharpConstants.Connector);
            EditorModel.ScriptType = ScriptType;
            Editor.Text = text ?? "";
            Editor.TextChanged += (s, e) => Modified = true;
        }

        private void ExecuteScript(object obj)
        {
            // The text is read on the UI thread, before the worker starts.
            var script = Editor.Text;
            if (string.IsNullOrWhiteSpace(script))
            {
                TelerikWindowManager.Alert(Resources.MAIN_WINDOW_CAPTION, Resources.SCRIPT_CANNOT_EMPTY, Owner);
                return;
            }
            OutputItems.Clear();
            _context = SynchronizationContext.Current;
            // These static members are shared by every run. DVmetadataValues is null, so the
            // parser below fills tags only from question defaults.
            ScriptMetadataConnector.DocumentName = TestDocument;
            ScriptMetadataConnector.DVmetadataValues = null;
            ScriptMetadataConnector.QuestionList = Questions.ToList();
            ScriptMetadata.Logger = AddOutput;
            // A tag is matched after trimming against "[" + TagName + "]". For example, " [Dept] "
            // with question Dept defaulting to "Sales" gives "Sales"; an unknown tag, or no
            // questions, gives "".
            ScriptMetadata.Parser = (tag, questions, values) =>
                questions?.FirstOrDefault(q => "[" + q.TagName + "]" == tag.Trim())?.DefaultValue ?? "";
            _cancellation = new CancellationTokenSource();
            _isExecuting = true;
            // The script type and both reference lists are copied on the UI thread, so the worker
            // never reads the observable collections. The framework paths come first, followed by
            // the external paths.
            var csharp = ScriptType != PowerSharpConstants.PowerShell;
            var externalReferences = ExternalReferences.ToList();
            var references = FrameworkReferences.Select(r => r.AssemblyPath).Concat(externalReferences).ToList();
            Task.Run(async () =>
            {
                try
                {
                    if (csharp)
                    {
                        // The engine is kept in a field so Stop can terminate it. Namespaces are
                        // imported only from external references that exist on disk.
                        var engine = _scriptingEngine = new ScriptingEngine();
                        engine.AddReference(references);
                        foreach (var path in externalReferences.Where(File.Exists))
                            engine.ImportNamespace(Assemblies.GetNamespaces(path));
                        var result = await engine.ExecuteAsync(script, new Globals { GlobalCancellationToken = _cancellation.Token }, typeof(Globals), _cancellation.Token);
                        // Compiler errors are reported as output lines rather than thrown, so the
                        // completion message below still follows them.
                        foreach (var error in result.CompilerErrors)
                            AddOutput(LogType.Error, error.Text);
                        if (result.ReturnValue != null)
                            AddOutput(LogType.Info, result.ReturnValue.ToString());
                    }
                    else
                    {
                        _powerShellEngine = new PowerShellEngine();
                        _powerShellEngine.RegisterAssembly(references);
                        // The PowerShell engine returns one message, and its error flag decides
                        // whether that message is logged as an error or as info.
                        var result = await _powerShellEngine.ExecuteAsync(script);
                        if (!string.IsNullOrEmpty(result.outputMessage))
                            AddOutput(result.isError ? LogType.Error : LogType.Info, result.outputMessage);
                    }
                    AddOutput(LogType.Info, Resources.SCRIPT_EXECUTED_COMPLETE);
                }
                catch (Exception ex)
                {
                    // The inner exception's message is preferred when there is one, since it
                    // usually carries the actual cause.
                    AddOutput(LogType.Error, ex.InnerException?.Message ?? ex.Message);
                }
                finally
                {
                    _isExecuting = false;
                }
            });
        }

        private void Stop()
        {
            // Both engines are asked to stop when present. The fields keep the engines of earlier
            // runs, so an engine of the other script type may receive the call as well.
            _scriptingEngine?.Terminate(_cancellation);
            _powerShellEngine?.StopPowerShellExecution();
        }

        private void AddOutput(LogType logType, string message)
        {
            var item = new ScriptOutputItem(logType, message);
            // Before any run has captured a context, the item is added directly on the current
            // thread.
            if (_context != null) _context.Post(o => OutputItems.Add(item), null);
            else OutputItems.Add(item);
        }

        private void InsertTag(object obj)
        {
            // The question comes from the clicked list item when there is one, otherwise from the
            // selection. For TagName "Invoice", the inserted text ends in
            // ".ParseExpression(\"[Invoice]\");".
            var question = (obj as RadListBoxItem)?.DataContext as ConnectorQuestion ?? SelectedQuestion;
            if (question == null) return;
            EditorModel.InsertText($"{ConnectorEditorViewModel.MetadataServiceType}.ParseExpression(\"[{question.TagName}]\");");
        }

        private void Save(object obj)
        {
            _settings.ScriptType = ScriptType;
            _settings.ScriptFilePath = ScriptFilePath;
            // An existing script file receives the editor text, and the inline script is then left
            // as it was. Without such a file, the text is stored inline in the settings.
            if (File.Exists(ScriptFilePath))
                File.WriteAllText(ScriptFilePath, Editor.Text);
            else
                _settings.PowerSharpScript = Editor.Text;
            _settings.TestDocument = TestDocument;
            // Reference and question lists in the settings are emptied and refilled, so removals
            // made in the window are kept. SavedEvent fires after Modified is cleared.
            _settings.FrameworkReferences.Clear();
            _settings.FrameworkReferences.AddRange(FrameworkReferences.Select(r => r.AssemblyPath));
            _settings.ExternalReferences.Clear();
            _settings.ExternalReferences.AddRange(ExternalReferences);
            _settings.ConnectorQuestions.Clear();
            _settings.ConnectorQuestions.AddRange(Questions);
            Modified = false;
            SavedEvent?.Invoke(this, EventArgs.Empty);
        }

        private void AddFrameworkReference(object obj)
        {
            if (new AddAssemblyReference(Owner, FrameworkReferences).ShowDialog() == true)
                Modified = true;
        }

        private void AddExternalReference(object obj)
        {
            // Null means the dialog was cancelled or the file sits on a filtered drive. A path is
            // not checked against the list, so the same path can be added twice.
            var path = BrowseFile("*.dll|*.dll");
            if (path == null) return;
            if (!File.Exists(path))
            {
                TelerikWindowManager.Alert(Resources.MAIN_WINDOW_CAPTION, string.Format(Resources.REFERENCE_NOT_EXIST, path), Owner);
                return;
            }
            ExternalReferences.Add(path);
            Modified = true;
        }

        private void RemoveExternalReferences(object obj)
        {
            ConfirmThen(Resources.REMOVE_SELECTED_ASSEMBLIES_CAPTION, () =>
            {
                // The selection is copied first, so the loop is not enumerating it while items are
                // being removed.
                foreach (var item in SelectedExternalReferences.OfType<string>().ToList())
                    ExternalReferences.Remove(item);
            });
        }

        private void ClearExternalReferences(object obj)
        {
            ConfirmThen(Resources.CLEAR_ASSEMBLIES_CAPTION, () => ExternalReferences.Clear());
        }

        private void ClearCode(object obj)
        {
            ConfirmThen(Resources.CLEAR_CODE_ALERT_CAPTION, () => Editor.Text = "");
        }

        /// <summary>
        /// The action runs, and Modified is set, only when Yes is chosen.
        /// </summary>
        private void ConfirmThen(string message, Action action)
        {
            TelerikWindowManager.Confirm(Resources.MAIN_WINDOW_CAPTION, message, () =>
            {
                action();
                Modified = true;
            }, () => { }, Owner, Resources.YES_BUTTON, Resources.NO_BUTTON);
        }

        /// <summary>
        /// Returns null on cancel, and also when the file's root, such as "C:\", equals a filtered
        /// drive ignoring case. Callers fall back to their current value with ??.
        /// </summary>
        private string BrowseFile(string filter)
        {
            var dialog = new OpenFileDialog { Filter = filter, CheckFileExists = true };
            if (dialog.ShowDialog(Owner) != true) return null;
            var drive = Path.GetPathRoot(dialog.FileName);
            return GroupPolicyDrive.DrivesToFilter.Any(d => string.Equals(d, drive, StringComparison.OrdinalIgnoreCase)) ? null : dialog.FileName;
        }

        private void AddQuestion(object obj)
        {
            var list = Questions.ToList();
            // The dialog edits a copy of the list; after a new question is added, it is expected
            // to be the last entry.
            if (new QuestionSetup(Owner, list, null, -1).ShowDialog() != true) return;
            ReloadQuestions(list, list.Last());
        }

        private void EditQuestion(object obj)
        {
            var list = Questions.ToList();
            var selected = SelectedQuestion;
            // The selected question goes in with its index, and it is selected again after the
            // reload.
            if (new QuestionSetup(Owner, list, selected, list.IndexOf(selected)).ShowDialog() != true) return;
            ReloadQuestions(list, selected);
        }

        private void DeleteQuestion(object obj)
        {
            ConfirmThen(Resources.DELETE_SELECTED_QUESTION, () => Questions.Remove(SelectedQuestion));
        }

        private void MoveQuestion(int step)
        {
            // The MoveUp and MoveDown commands only allow this when the target index is inside the
            // list.
            var index = Questions.IndexOf(SelectedQuestion);
            Questions.Move(index, index + step);
            Modified = true;
        }

        private void ReloadQuestions(System.Collections.Generic.IEnumerable<ConnectorQuestion> list, ConnectorQuestion selected)
        {
            // The collection is refilled from the edited copy so the bound list shows the new
            // contents and order, then the given question is selected.
            Questions.Clear();
            foreach (var question in list)
                Questions.Add(question);
            SelectedQuestion = selected;
            Modified = true;
        }
    }
}
