/*
 * A WPF view model for an AvalonEdit text editor in which the user writes metadata expressions.
 * The constructor sorts the supplied metadata items into one group per metadata type, flags tag
 * names that occur more than once ignoring case, builds the tag and function context menus, loads
 * the starting expression and hooks the editor events last. Every text change restarts a 500 ms
 * timer; when it elapses, the list of tags in use is rebuilt and State is set by comparing the
 * text with the starting expression. Caret moves and typed characters ask ExpressionHelper for the
 * parse state at the caret, which decides which menus are enabled, which closing characters are
 * added and which popup Ctrl+Space opens.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;
using ScannerVision.Client.Ui.Common;
using ScannerVision.Client.Ui.Common.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Qualeto.Metadata.Ui.Helpers;
using Qualeto.Metadata.Ui.Models;
using Qualeto.Metadata.Ui.Properties;

namespace Qualeto.Metadata.Ui.ViewModels
{
    /// <summary>
    /// Holds all state for one editing session. The editor passed to the constructor is shared by
    /// every handler, and it is read directly without null checks except in InitializeEditor,
    /// CaretPositionChanged and DoPopup.
    /// </summary>
    [SuppressMessage("ReSharper", "SpecifyStringComparison")]
    internal class MetadataEditorViewModel : ViewModelBase
    {
        #region Fields
        
        /// <summary>
        /// Filled only in the constructor, one entry per metadata type that has at least one tag;
        /// MetadataGroups returns this same list, not a copy.
        /// </summary>
        private readonly List<MetadataGroup> _metadataGroups = new List<MetadataGroup>();
        public List<MetadataGroup> MetadataGroups => _metadataGroups;

        /// <summary>
        /// Maps each supported function name to its tooltip text. The keys become the function menu
        /// headers, and FunctionContextClicked checks them so that only a known name is inserted.
        /// </summary>
        private readonly Dictionary<string, string> _functions = new Dictionary<string, string>();
        public ObservableCollection<MenuItem> FunctionContextMenuItems { get; } = new ObservableCollection<MenuItem>();
        public ObservableCollection<MenuItem> MetadataContextMenuItems { get; } = new ObservableCollection<MenuItem>();
        
        /// <summary>
        /// Added to the editor as a background renderer in InitializeEditor; its segment is cleared
        /// each time the text-change timer elapses.
        /// </summary>
        private readonly Squiggles _squiggles = new Squiggles();
        /// <summary>
        /// The metadata exactly as passed in, kept as an array so the group-building loop can
        /// enumerate it once for each type.
        /// </summary>
        private readonly IMetadataItem[] _originalMetadata;
        private readonly TextEditor _editor;
        /// <summary>
        /// Baseline for the Modified check: OnTextChangedElapsed compares the editor text with this
        /// value ordinally.
        /// </summary>
        private string _originalExpression;

        /// <summary>
        /// Replaced on every text change, so at most one pending timer is referenced at a time.
        /// </summary>
        private DispatcherTimer _textChangedTimer;
        private DispatcherTimer _metadataChangedTimer;
        
        private bool _functionsEnabled;
        private bool _metadataEnabled;
        private TextWrapping _outputTextWrapping;
        private int _caretX;
        private int _caretY;
        private bool _expressionError;

        #endregion

        #region Dependency Properties

        public bool FunctionsEnabled
        {
            get => _functionsEnabled;
            set
            {
                _functionsEnabled = value;
                OnPropertyChanged("FunctionsEnabled");
            }
        }

        public bool MetadataEnabled
        {
            get => _metadataEnabled;
            set
            {
                _metadataEnabled = value;
                OnPropertyChanged("MetadataEnabled");
            }
        }

        #endregion 

        #region Commands

        public ICommand AvailableTagsInsertCommand { get; }
        public ICommand CollapseTreeviewCommand { get; }
        public ICommand ExpandTreeviewCommand { get; }
        public ICommand InsertConditionCommand { get; }

        public ObservableCollection<MetadataDisplayItem> MetadataInUse { get; }

        public TextWrapping OutputTextWrapping
        {
            get => _outputTextWrapping;
            set
            {
                _outputTextWrapping = value;
                OnPropertyChanged("OutputTextWrapping");
            }
        }

        public int CaretX
        {
            get => _caretX;
            set
            {
                _caretX = value;
                OnPropertyChanged("CaretX");
            }
        }

        public int CaretY
        {
            get => _caretY;
            set
            {
                _caretY = value;
                OnPropertyChanged("CaretY");
            }
        }

        /// <summary>
        /// Setting this also sets OutputTextWrapping, to NoWrap when there is an error and to Wrap
        /// otherwise.
        /// </summary>
        public bool ExpressionError
        {
            get => _expressionError;
            set
            {
                _expressionError = value;
                OnPropertyChanged("ExpressionError");
                OutputTextWrapping = _expressionError ? TextWrapping.NoWrap : TextWrapping.Wrap;
            }
        }

        #endregion

        #region Constructors

        public MetadataEditorViewModel(TextEditor editor, string expression, 
                                       IEnumerable<IMetadataItem> metadata)
            : base(null)
        {
            // Reuses the sequence when it is already an array, so it is enumerated at most once; a
            // null sequence stays null.
            var metadataitems = metadata as IMetadataItem[] ?? metadata?.ToArray();

            // Set Commands
            AvailableTagsInsertCommand = new RelayCommand(AvailableTagsInserted);
            CollapseTreeviewCommand = new RelayCommand(CollapseTreeview);
            ExpandTreeviewCommand = new RelayCommand(ExpandTreeview);
            InsertConditionCommand = new RelayCommand(InsertCondition);

            // AvalonEdit numbers lines and columns from 1, so the caret counters start at 1 before
            // any caret event arrives.
            CaretX = 1;
            CaretY = 1;

            // Initialise functions
            BuildFunctionDictionary(_functions);
            AddFunctionContextMenuItems(FunctionContextMenuItems, _functions);

            // Also sets OutputTextWrapping to Wrap through the setter.
            ExpressionError = false;

            _editor = editor;
            _originalMetadata = metadata as IMetadataItem[] ?? metadataitems?.ToArray();

            // One group per distinct type, in first-seen order. The loop dereferences
            // _originalMetadata, so metadata must not be null.
            foreach (var type in _originalMetadata.Select(i => i.Info.Type).Distinct())
                AddMetadataGroup(_originalMetadata, type);
            // Duplicate flags are set across groups, so this must run only after every group has
            // been added.
            MarkDuplicates(MetadataGroups);

            AddMetadataContextMenuItems(MetadataContextMenuItems, _metadataGroups);

            MetadataInUse = new ObservableCollection<MetadataDisplayItem>();

            SetCaptions();
            TreeviewIsExpanded = true;
            
            // With a null or empty expression the editor text is left as it is and
            // _originalExpression stays null.
            if (!string.IsNullOrEmpty(expression))
                SetExpression(expression);
            
            // The editor handlers are attached only here, after SetExpression, so loading the
            // starting text does not raise EditorTextChanged through the editor event.
            InitializeEditor();
        }

        /// <summary>
        /// Inserts the fixed text "condition" at the caret through the function completion helper,
        /// the same path that inserts a function picked from the menu.
        /// </summary>
        private void InsertCondition(object obj)
        {
            const string text = "condition";
            SvFunctionCompletionData.DoCompletion(_editor.TextArea, text, _editor.CaretOffset);
        }

        private void ExpandTreeview(object obj)
        {
            foreach (var group in MetadataGroups)
                group.IsExpanded = true;

            TreeviewIsExpanded = true;
        }

        private void CollapseTreeview(object obj)
        {
            foreach (var group in MetadataGroups)
                group.IsExpanded = false;

            TreeviewIsExpanded = false;
        }

        #endregion

        #region Constructor Methods

        /// <summary>
        /// Also resets the baseline, so the text passed here counts as Unmodified. A non-empty
        /// expression requires _editor to be set, because the text is assigned without a null
        /// check.
        /// </summary>
        public void SetExpression(string expression)
        {
            _originalExpression = expression;

            _editor.Text = _originalExpression;

            // Called directly because the TextChanged handler is not attached yet when the
            // constructor calls this method. When it is called later, the editor event also fires,
            // and the second call only restarts the same 500 ms debounce.
            EditorTextChanged(this, new EventArgs());
        }

        #endregion

        #region Risk Statement Metadata & Functions Methods

        /// <summary>
        /// Inserts the tag selected in the tree. The wrapping depends on the parse state at the
        /// caret, which is read before any selection is replaced.
        /// </summary>
        private void AvailableTagsInserted(object obj)
        {
            if (SelectedTag == null) return;

            var text = SelectedTag.Name;
            var expressionState = ExpressionHelper.GetExpressionState(_editor.Document.Text, _editor.CaretOffset, out _);

            // A duplicate tag only raises a warning; the insert still goes ahead.
            if (SelectedTag.IsDuplicate)
            {
                TelerikWindowManager.Alert(Resources.WARNING_CAPTION,
                    Resources.DUPLICATE_TAG_ALERT, Owner);
            }

            // When text is selected, the selection is replaced and the state-based wrapping below
            // is skipped.
            if (DoSelectionReplace())
                return;

            // In ExpectingMetadata, InMetadataTag and InString the name is wrapped as "[Name]".
            // Inside metadata data the bare name is inserted. Any other state inserts nothing.
            switch (expressionState)
            {
                case ExpressionHelper.ExpressionState.ExpectingMetadata:
                case ExpressionHelper.ExpressionState.InMetadataTag:
                case ExpressionHelper.ExpressionState.InString:
                    text = "[" + SelectedTag.Name + "]";
                    SvTagCompletionData.DoCompletion(_editor.TextArea, text, _editor.CaretOffset);
                    break;
                case ExpressionHelper.ExpressionState.InMetadataData:
                    SvTagCompletionData.DoCompletion(_editor.TextArea, text, _editor.CaretOffset);
                    break;
            }
        }

        /// <summary>
        /// Returns false without changing anything when nothing is selected. If the whole text is
        /// selected, it becomes "[Name]"; otherwise only the selection is replaced by the bare
        /// name. For example, selecting A in "[A]" and picking B gives "[B]".
        /// </summary>
        private bool DoSelectionReplace()
        {
            if ((_editor.SelectionLength == 0)) return false;
            if (_editor.Text.Length == _editor.SelectionLength)
                _editor.Text = "[" + SelectedTag.Name + "]";
            else
                _editor.Document.Replace(_editor.SelectionStart, _editor.SelectionLength, SelectedTag.Name);

            _editor.SelectionLength = 0;
            // The caret always moves to the end of the text, wherever the replacement happened.
            _editor.CaretOffset = _editor.Text.Length;
            return true;
        }

        private void AddMetadataContextMenuItems(ICollection<MenuItem> metadataContextMenuItems,
            IEnumerable<MetadataGroup> metadataGroups)
        {
            foreach (var metadataGroup in metadataGroups)
            {
                AddContextMenuMetadataGroup(metadataContextMenuItems, metadataGroup);
            }
        }

        /// <summary>
        /// One submenu per group, with the group caption as its header. Each child uses the tag
        /// dictionary key as its header and the item's Info.Value as its tooltip.
        /// </summary>
        private void AddContextMenuMetadataGroup(ICollection<MenuItem> metadataContextMenuItems, MetadataGroup metadataGroup)
        {
            var menuItem = new MenuItem {Header = metadataGroup.Group};
            foreach (var tagGroup in metadataGroup.Tags)
            {
                AddContextMenuMetadataTag(menuItem, tagGroup.Key, tagGroup.Value.Info.Value);
            }

            metadataContextMenuItems.Add(menuItem);
        }

        /// <summary>
        /// Only the leaf tag items get a click handler; the group headers have none.
        /// </summary>
        private void AddContextMenuMetadataTag(ItemsControl parent, string tag, string description)
        {
            var menuItem = new MenuItem {Header = tag, ToolTip = description};
            menuItem.Click += MenuMetadataTagContextClicked;
            parent.Items.Add(menuItem);
        }

        private void AddFunctionContextMenuItems(ObservableCollection<MenuItem> contextMenuItems, 
            IEnumerable<KeyValuePair<string, string>> functions)
        {
            foreach (var function in functions)
            {
                AddContextMenuFunction(contextMenuItems, function.Key, function.Value);
            }
        }

        private void AddContextMenuFunction(ICollection<MenuItem> collection, string function, string description)
        {
            var menuItem = new MenuItem { Header = function, ToolTip = description };
            menuItem.Click += FunctionContextClicked;
            collection.Add(menuItem);
        }

        #endregion

        #region Editor Event Handlers

        /// <summary>
        /// Debounce: each change stops the pending timer and creates a new one, so the timer
        /// elapses only once typing has paused for 500 ms. The timer runs at Background priority on
        /// the dispatcher of the calling thread.
        /// </summary>
        private void EditorTextChanged(object sender, EventArgs e)
        {
            // Have we already fired the timer?
            StopTextChangedTimer(_textChangedTimer);

            // Create a new timer that will elapse after 500 ms 
            _textChangedTimer = new DispatcherTimer(
                TimeSpan.FromMilliseconds(500),
                DispatcherPriority.Background,
                OnTextChangedElapsed,
                Dispatcher.CurrentDispatcher);
            _textChangedTimer.Start();
        }

        private static void StopTextChangedTimer(DispatcherTimer timer)
        {
            timer?.Stop();
        }

        /// <summary>
        /// DispatcherTimer repeats until it is stopped, so it is stopped first to make this handler
        /// run once per pause.
        /// </summary>
        private void OnTextChangedElapsed(object sender, EventArgs e)
        {
            
            // Stop the timer so it doesn't elapse again.
            StopTextChangedTimer(_textChangedTimer);

            try
            {
                _squiggles.SetSegment(null);
                UpdateMetadataInUse();
                // Ordinal comparison, so a change in case alone counts as Modified.
                State = string.CompareOrdinal(_editor.Text, _originalExpression) == 0 ? 
                    ViewModelState.Unmodified : ViewModelState.Modified;
            }
            catch (Exception)
            {
                State = ViewModelState.Error;
            }

            // Redrawn in both the success and the error case, so the cleared squiggle segment
            // disappears from the view.
            _editor.TextArea.TextView.Redraw();
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Dictionary.Add throws on a repeated key, so each function name must be unique. Every
        /// name listed here becomes a menu entry and a valid click target.
        /// </summary>
        private static void BuildFunctionDictionary(IDictionary<string, string> functions)
        {
            // Add the currently Supported Functions.
            functions.Add("join", Resources.TOOLTIP_JOIN_FUNC);
            functions.Add("lcase", Resources.TOOLTIP_LCASE_FUNC);
            functions.Add("lpad", Resources.TOOLTIP_LPAD_FUNC);
            functions.Add("ltrim", Resources.TOOLTIP_LTRIM_FUNC);
            functions.Add("match", Resources.TOOLTIP_MATCH_FUNC);
            functions.Add("reverse", Resources.TOOLTIP_REVERSE_FUNC);
            functions.Add("remove", Resources.TOOLTIP_REMOVE_FUNC);
            functions.Add("replace", Resources.TOOLTIP_REPLACE_FUNC);
            functions.Add("rpad", Resources.TOOLTIP_RPAD_FUNC);
            functions.Add("rtrim", Resources.TOOLTIP_RTRIM_FUNC);
            functions.Add("split", Resources.TOOLTIP_SPLIT_FUNC);
            functions.Add("take", Resources.TOOLTIP_TAKE_FUNC);
            functions.Add("trim", Resources.TOOLTIP_TRIM_FUNC);
            functions.Add("ucase", Resources.TOOLTIP_UCASE_FUNC);
            functions.Add("unique", Resources.TOOLTIP_UNIQUE_FUNC);
        }

        #endregion

        #region UI Implementation and behaviour

        public string WindowCaption
        {
            get => _windowCaption;
            private set
            {
                _windowCaption = value;
                OnPropertyChanged("WindowCaption");
            }
        }

        public string StatusbarColumnCaption
        {
            get => _statusbarColumnCaption;
            private set
            {
                _statusbarColumnCaption = value;
                OnPropertyChanged("StatusbarColumnCaption");
            }
        }

        public string StatusbarLineCaption
        {
            get => _statusbarLineCaption;
            private set
            {
                _statusbarLineCaption = value;
                OnPropertyChanged("StatusbarLineCaption");
            }
        }

        public string AvailableTagsCaption
        {
            get => _availableTagsCaption;
            private set
            {
                _availableTagsCaption = value;
                OnPropertyChanged("AvailableTagsCaption");
            }
        }

        public string UsedTagsCaption
        {
            get => _usedTagsCaption;
            private set
            {
                _usedTagsCaption = value;
                OnPropertyChanged("UsedTagsCaption");
            }
        }

        public string MetadataExpressionCaption
        {
            get => _metadataExpressionCaption;
            private set
            {
                _metadataExpressionCaption = value;
                OnPropertyChanged("MetadataExpressionCaption");
            }
        }

        public string SaveButtonCaption
        {
            get => _saveButtonCaption;
            private set
            {
                _saveButtonCaption = value;
                OnPropertyChanged("SaveButtonCaption");
            }
        }

        public string CancelButtonCaption
        {
            get => _cancelButtonCaption;
            private set
            {
                _cancelButtonCaption = value;
                OnPropertyChanged("CancelButtonCaption");
            }
        }

        public string ResetMetdataTooltip
        {
            get => _resetMetdataTooltip;
            set
            {
                _resetMetdataTooltip = value;
                OnPropertyChanged("ResetMetdataTooltip");
            }
        }

        public string InsertFunctionCaption
        {
            get => _insertFunctionCaption;
            set
            {
                _insertFunctionCaption = value;
                OnPropertyChanged("InsertFunctionCaption");
            }
        }

        public string InsertTagCaption
        {
            get => _insertTagCaption;
            set
            {
                _insertTagCaption = value;
                OnPropertyChanged("InsertTagCaption");
            }
        }

        public string InsertConditionCaption
        {
            get => _insertConditionCaption;
            set
            {
                _insertConditionCaption = value;
                OnPropertyChanged("InsertConditionCaption");
            }
        }

        private string _windowCaption;
        private string _statusbarColumnCaption;
        private string _statusbarLineCaption;
        private string _availableTagsCaption;
        private string _usedTagsCaption;
        private string _metadataExpressionCaption;
        private string _saveButtonCaption;
        private string _cancelButtonCaption;
        private string _resetMetdataTooltip;
        private string _insertFunctionCaption;
        private string _insertTagCaption;
        private string _insertConditionCaption;

        /// <summary>
        /// Called once, from the constructor; each setter raises its own property change, so bound
        /// captions update.
        /// </summary>
        private void SetCaptions()
        {
            WindowCaption = Resources.WINDOW_CAPTION;
            AvailableTagsCaption = Resources.AVAILABLE_TAG;
            UsedTagsCaption = Resources.USED_TAG;
            MetadataExpressionCaption = Resources.METADATA_EXPRESSION;
            SaveButtonCaption = Resources.SAVE_BUTTON;
            CancelButtonCaption = Resources.CANCEL_BUTTON;
            StatusbarColumnCaption = Resources.STATUS_BAR_COLUMN;
            StatusbarLineCaption = Resources.STATUS_BAR_LINE;
            ResetMetdataTooltip = Resources.RESET_METADATA_TOOLTIP;
            InsertFunctionCaption = Resources.INSERT_FUNCTION;
            InsertTagCaption = Resources.INSERT_TAG;
            InsertConditionCaption = Resources.INSERT_CONDITION;
        }

        #endregion

        #region VM State

        /// <summary>
        /// Unmodified maps to an empty status bar text, Modified to the modified caption and Error
        /// to the error caption.
        /// </summary>
        public enum ViewModelState
        {
            Unmodified,
            Modified,
            Error,
        }

        public ViewModelState State
        {
            get => _viewModelState;
            // Raises a change only for StatusBarText, which is computed from this value.
            set
            {
                _viewModelState = value;
                OnPropertyChanged("StatusBarText");
            }
        }

        private ViewModelState _viewModelState;

        public string CollapseAllCaption => Resources.COLLAPSE_ALL_ITEMS;
        public string ExpandAllCaption => Resources.EXPAND_ALL_ITEMS;

        public string StatusBarText
        {
            get
            {
                switch (State)
                {
                    case ViewModelState.Modified:
                        return Resources.MODIFIED_CAPTION;
                    case ViewModelState.Error:
                        return Resources.ERROR_CAPTION;
                    default:
                        return "";
                }
            }
        }

        #endregion

        private bool _treeviewIsExpanded;

        public bool TreeviewIsExpanded
        {
            get => _treeviewIsExpanded;
            set => SetNotifyingProperty(() => TreeviewIsExpanded, ref _treeviewIsExpanded, value);
        }

        #region Editor
        
        /// <summary>
        /// With no editor, no handlers are attached and the squiggle renderer is not added, so the
        /// view model stays passive.
        /// </summary>
        private void InitializeEditor()
        {
            if (_editor == null) return;
            
            _editor.TextArea.PreviewTextInput += TextAreaPreviewTextInput;
            _editor.TextArea.TextEntered += TextAreaTextEntered;
            _editor.TextArea.Caret.PositionChanged += CaretPositionChanged;
            _editor.TextArea.TextView.BackgroundRenderers.Add(_squiggles);
            _editor.TextChanged += EditorTextChanged;
        }

        /// <summary>
        /// Both flags are cleared first, so at most one of them is true afterwards. In states other
        /// than the three listed, both stay false.
        /// </summary>
        private void CaretPositionChanged(object sender, EventArgs e)
        {
            if (_editor == null) return;

            CaretX = _editor.TextArea.Caret.Column;
            CaretY = _editor.TextArea.Caret.Line;

            var expressionState = ExpressionHelper.GetExpressionState(_editor.Text,
                _editor.TextArea.Caret.Offset, out _);

            FunctionsEnabled = false;
            MetadataEnabled = false;

            switch (expressionState)
            {
                case ExpressionHelper.ExpressionState.InMetadataData:
                    MetadataEnabled = true;
                    break;
                case ExpressionHelper.ExpressionState.ExpectingFunction:
                case ExpressionHelper.ExpressionState.InFunction:
                    FunctionsEnabled = true;
                    break;
            }
        }

        /// <summary>
        /// Runs after AvalonEdit has inserted the typed text, so the caret is already past the
        /// typed character and the state is measured there.
        /// </summary>
        private void TextAreaTextEntered(object sender, TextCompositionEventArgs e)
        {
            var state = ExpressionHelper.GetExpressionState(_editor.Text,
                _editor.TextArea.Caret.Offset, out var tagstart);

            switch (e.Text)
            {
                case "[":
                    InsertCharacter("]");
                    break;

                // The template is added only when nothing but whitespace or a closing ']' follows
                // the caret. The caret is then moved one place forward, so it ends just inside the
                // first '[' of the template.
                case "{" when state == ExpressionHelper.ExpressionState.InMetadataData:
                {
                    var remaining = _editor.Text.Substring(_editor.TextArea.Caret.Offset).Trim();
                    if ((remaining.Length == 0) || (remaining[0] == ']'))
                    {
                        InsertCharacter("[\"\"]} ? [\"\"] : [\"\"]");
                        _editor.TextArea.Caret.Offset++;
                    }

                    break;
                }

                // The character at Caret.Offset - 2 is the one before the typed '='. For example,
                // after "a" typing '=' gives "a==" with the caret after both, while after '!' or
                // '=' the typed '=' is left alone, so "!=" and "==" are not extended.
                case "=" when state == ExpressionHelper.ExpressionState.InMetadataData: // Switch text to comparison text
                    if ((_editor.Text.Length > 1) 
                        && (_editor.TextArea.Caret.Offset > 1)
                        && (_editor.Text[_editor.TextArea.Caret.Offset - 2] != '!')  // Not !=
                        && (_editor.Text[_editor.TextArea.Caret.Offset - 2] != '=')) // Not ==
                    {
                        InsertCharacter("=");
                        _editor.TextArea.Caret.Offset++;
                    }

                    break;

                // A closing parenthesis is added only inside a function; quotes and '[' are paired
                // in every state.
                case "(":
                    if (state == ExpressionHelper.ExpressionState.InFunction)
                        InsertCharacter(")");
                    break;
                    
                case "\"":
                {
                    InsertCharacter("\"");
                    break;
                }
                case "'":
                    InsertCharacter("'");
                    break;
            }
        }

        /// <summary>
        /// Inserts at the caret and puts the caret back in front of the insert, so the user keeps
        /// typing between the pair. Nothing is inserted when the next character already equals the
        /// text. That check compares a single character, so a text longer than one character is
        /// always inserted.
        /// </summary>
        private void InsertCharacter(string character)
        {
            var text = _editor.Text;
            var offset = _editor.TextArea.Caret.Offset;

            if (offset != text.Length && text[offset].ToString(CultureInfo.InvariantCulture) == character)
                return;

            _editor.Document.Insert(offset, character);
            _editor.TextArea.Caret.Offset = offset;
        }

        /// <summary>
        /// Acts only on Ctrl+Space. Handled is set even when the state opens no popup, so
        /// Ctrl+Space never types a space.
        /// </summary>
        private void TextAreaPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if ((e.Text != " ") || (Keyboard.Modifiers & ModifierKeys.Control) <= 0) return;

            var state = ExpressionHelper.GetExpressionState(_editor.Text,
                _editor.TextArea.Caret.Offset, out _);

            switch (state)
            {
                case ExpressionHelper.ExpressionState.InMetadataData:
                    MetadataPopup();
                    break;
                case ExpressionHelper.ExpressionState.InFunction:
                case ExpressionHelper.ExpressionState.ExpectingFunction:
                    FunctionPopup();
                    break;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Measures the one-character segment at the caret and opens the menu at the bottom-right
        /// corner of the first rectangle, relative to the editor. Setting IsOpen opens it at once.
        /// If the builder returns no rectangle, no menu opens.
        /// </summary>
        private void DoPopup(IEnumerable<MenuItem> collection)
        {
            if (_editor == null) return;

            var location = new Segment(_editor.CaretOffset, 1);

            foreach (var rect in BackgroundGeometryBuilder.GetRectsForSegment(_editor.TextArea.TextView, location))
            {
                var menu = new ContextMenu
                {
                    ItemsSource = collection,
                    PlacementTarget = _editor,
                    Placement = System.Windows.Controls.Primitives.PlacementMode.Relative,
                    VerticalOffset = rect.Bottom,
                    HorizontalOffset = rect.Right,
                    IsOpen = true
                };

                break;
            }
        }

        private void MetadataPopup()
        {
            DoPopup(MetadataContextMenuItems);
        }

        private void FunctionPopup()
        {
            DoPopup(FunctionContextMenuItems);
        }

        /// <summary>
        /// Reads the header of the clicked item and inserts it only when some group has that exact
        /// key, so a header that is not a tag inserts nothing.
        /// </summary>
        private void MenuMetadataTagContextClicked(object sender, RoutedEventArgs e)
        {
            var newtag = ((MenuItem) e.Source).Header.ToString();
            if (_metadataGroups.Any(tagGroup => tagGroup.Tags.ContainsKey(newtag)))
            {
                SvTagCompletionData.DoCompletion(_editor.TextArea, newtag, _editor.CaretOffset);
            }
        }

        private void FunctionContextClicked(object sender, RoutedEventArgs e)
        {
            var newFunction = ((MenuItem) e.Source).Header.ToString();

            if (_functions.ContainsKey(newFunction))
            {
                SvFunctionCompletionData.DoCompletion(_editor.TextArea, newFunction, _editor.CaretOffset);
            }
        }

        #endregion

        #region Metadata

        /// <summary>
        /// Each item's description is its Description, or its Value when Description is empty.
        /// Groups that end up with no tags are not added to _metadataGroups.
        /// </summary>
        private void AddMetadataGroup(IEnumerable<IMetadataItem> metadata, MetadataType type)
        {
            var name = GetGroupName(type);
            var group = new MetadataGroup(type, name);

            foreach (var item in metadata.Where(i => i.Info.Type == type))
            {
                var description = string.IsNullOrEmpty(item.Info.Description) ? item.Info.Value : item.Info.Description;
                // Every name other than USERNAME goes straight to Add. A USERNAME item is added
                // only if the group does not hold one yet, so a repeated USERNAME within one type
                // keeps the first.
                if ((string.CompareOrdinal(item.Name, "USERNAME") != 0) || (!group.Tags.ContainsKey(item.Name)))
                    group.Tags.Add(item.Name, new EditorMetadataItem(item.Name, item.Info.Value, item.Info.IsValueFilename, item.Info.Type, description));
            }

            if (group.Tags.Count > 0)
            {
                _metadataGroups.Add(group);
            }
        }

        /// <summary>
        /// Groups tag names across all groups, ignoring case through ToLower in the current
        /// culture, and flags every member of a group with more than one entry. For example, "Date"
        /// under Standard and "DATE" under Global are both flagged, and both descriptions are
        /// replaced with the duplicate-tag text.
        /// </summary>
        private static void MarkDuplicates(IEnumerable<MetadataGroup> metadata)
        {
            var allTags = metadata.SelectMany(group => group.Tags);
            var duplicatedTags = allTags.GroupBy(item => item.Key.ToLower()).ToArray().Select(duplicate => duplicate.ToList())
                .Where(dup => (dup.Count > 1)).SelectMany(tags => tags);

            foreach (var duplicatedTag in duplicatedTags)
            {
                duplicatedTag.Value.IsDuplicate = true;
                duplicatedTag.Value.Info.Description = Resources.DUPLICATE_TAG;
            }
        }

        /// <summary>
        /// Standard and Runtime share one caption, and Connector, Question and File share another.
        /// Because groups are built per type, such types still form separate groups that show the
        /// same header. Unlisted types get an empty caption.
        /// </summary>
        private static string GetGroupName(MetadataType type)
        {
            switch (type)
            {
                case MetadataType.Standard:
                case MetadataType.Runtime:
                    return Resources.STANDARD_CAPTION;
                case MetadataType.Global:
                    return Resources.GLOBAL_CAPTION;
                case MetadataType.Computed:
                    return Resources.COMPUTED_CAPTION;
                case MetadataType.Template:
                    return Resources.TEMPLATE_CAPTION;
                case MetadataType.Connector:
                case MetadataType.Question:
                case MetadataType.File:
                    return Resources.CONNECTOR_CAPTION;
                default:
                    return "";
            }
        }

        /// <summary>
        /// Rebuilds the list from scratch on each call. Distinct compares names by case, but the
        /// lookup ignores case, so "Date" and "date" in the text give two rows for the same tag. A
        /// name with no known tag becomes a row with an empty value, marked with the error caption.
        /// </summary>
        private void UpdateMetadataInUse()
        {
            MetadataInUse.Clear();
            var known = _metadataGroups.SelectMany(g => g.Tags.Values).ToList();
            foreach (var name in ExpressionHelper.GetTagNames(_editor.Text).Distinct())
            {
                var tag = known.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
                MetadataInUse.Add(tag != null
                    ? new MetadataDisplayItem(tag)
                    : new MetadataDisplayItem(new MetadataItem(name, ""), true, Resources.ERROR_CAPTION));
            }
        }

        /// <summary>
        /// Set by the view. AvailableTagsInserted does nothing while it is null, and
        /// DoSelectionReplace reads its Name.
        /// </summary>
        public IEditorMetadataItem SelectedTag { get; set; }

        public string CurrentException { get; private set; }

        #endregion
    }
}
