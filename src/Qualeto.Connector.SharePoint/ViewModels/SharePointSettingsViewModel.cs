/*
 * Backs a WPF settings dialog for a SharePoint connector: it edits a SharePointSettings object
 * through write-through properties, loads libraries and their columns through
 * ISharepointAccessMethod on background tasks, and keeps an ordered list of connector questions
 * whose tag names feed the metadata expression editor. The constructor fills both library lists
 * from the same collection, copies the stored questions into _questionFields and selects the saved
 * mapping library, which starts the column load. Add, edit and delete change _questionFields and
 * LoadQuestions republishes it to QuestionsList, while moves change QuestionsList and
 * ReorderQuestions copies it back. Save copies fields and questions into the settings and raises
 * SavedEvent; LogOut only raises LoggedOutEvent.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Input;
using Qualeto.Connector.SharePoint.Helpers;
using Qualeto.Types;
using NLog;
using ScannerVision.Client.Ui.Common;
using ScannerVision.Client.Ui.Common.ViewModels;
using Qualeto.Connector.SharePoint.Views;
using Qualeto.Connector.SharePoint.Properties;
using Qualeto.Connector.SharePoint.Interfaces;
using Qualeto.Question.Models;
using Qualeto.Question.Views;
using Qualeto.Metadata.Ui.Views;
using System.Linq.Expressions;
using System.Linq;
using Qualeto.Metadata.Ui.Models;
using System.Windows;

namespace Qualeto.Connector.SharePoint.ViewModels
{
    public class SharePointSettingsViewModel : ViewModelBase
    {
        #region Private Fields

        /// <summary>
        /// Working list of questions behind QuestionsList. Add, edit and delete write here first
        /// and then call LoadQuestions to refill QuestionsList from it; moves go the other way. It
        /// stays null when the parameterless constructor is used.
        /// </summary>
        private readonly ICollection<ConnectorQuestion> _questionFields;

        private bool _isBusy;
        private string _isBusyContent;

        /// <summary>
        /// Used for every SharePoint call made here: loading libraries, loading column choices and
        /// browsing folders. The constructor assigns its Credentials before anything else uses it.
        /// </summary>
        private readonly ISharepointAccessMethod _accessMethod;
        /// <summary>
        /// Shared with the caller: the write-through properties and Save change this same instance,
        /// so changes show up in the caller's object even if SavedEvent is never handled.
        /// </summary>
        private readonly SharePointSettings _settings;
        private string _libraryType;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private SharePointLibraryField _selectedField;
        private SharePointLibrary _selectedMappingLibrary;
        private bool _settingsPanelDisabled;
        private bool _questionsPanelDisabled;
        private ConnectorQuestion _selectedQuestion;

        #endregion

        #region Public Properties

        /// <summary>
        /// Columns of the selected mapping library, refilled by LoadFields. Their Value strings are
        /// edited through the field value expression editor, and Save keeps only the ones whose
        /// Value is not empty.
        /// </summary>
        public ThreadSafeObservableCollection<SharePointLibraryField> Fields { get; } = new ThreadSafeObservableCollection<SharePointLibraryField>();
        /// <summary>
        /// Filled with the same library objects as DestinationLibraries in the constructor, but
        /// each list can be reloaded on its own by its command.
        /// </summary>
        public ThreadSafeObservableCollection<SharePointLibrary> MappingLibraries { get; } = new ThreadSafeObservableCollection<SharePointLibrary>();
        public ThreadSafeObservableCollection<SharePointLibrary> DestinationLibraries { get; } = new ThreadSafeObservableCollection<SharePointLibrary>();

        public ICommand LogOutCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand GetFileNameMetadataCommand { get; }
        public ICommand GetFieldValueMetadataCommand { get; }
        public ICommand GetFieldsCommand { get; }
        public ICommand GetDestinationLibrariesCommand { get; }
        public ICommand GetMappingLibrariesCommand { get; }
        public ICommand GetLibraryMetadataCommand { get; }
        public ICommand GetFolderMetadataCommand { get; }
        public ICommand GetFolderCommand { get; }
        public ICommand ShowQuestionsCommand { get; }
        public ICommand AddQuestionCommand { get; }
        public ICommand EditQuestionCommand { get; }
        public ICommand DeleteQuestionCommand { get; }
        public ICommand MoveUpCommand { get; }
        public ICommand MoveDownCommand { get; }

        public event Action<object, EventArgs> SavedEvent;
        public event Action<object, EventArgs> LoggedOutEvent;

        /// <summary>
        /// Like the properties below, this reads and writes straight through to _settings, so there
        /// is no separate copy to sync before Save.
        /// </summary>
        public string FileName
        {
            get { return _settings.FileName; }
            set
            {
                _settings.FileName = value;
                OnPropertyChanged("FileName");
            }
        }

        public bool Overwrite
        {
            get { return _settings.Overwrite; }
            set
            {
                _settings.Overwrite = value;
                OnPropertyChanged("Overwrite");
            }
        }

        public ThreadSafeObservableCollection<ConnectorQuestion> QuestionsList { get; } = new ThreadSafeObservableCollection<ConnectorQuestion>();

        public string DestinationLibrary
        {
            get { return _settings.DestinationLibraryTitle; }
            set
            {
                _settings.DestinationLibraryTitle = value;
                OnPropertyChanged("DestinationLibrary");
            }
        }

        public string DestinationFolder
        {
            get { return _settings.DestinationFolder; }
            set
            {
                _settings.DestinationFolder = value;
                OnPropertyChanged("DestinationFolder");
            }
        }

        public SharePointLibrary SelectedMappingLibrary
        {
            get { return _selectedMappingLibrary; }
            // A null value or the instance already selected is ignored, so MappingLibraryTitle
            // keeps its last title when nothing matches and the same library does not reload its
            // columns. Otherwise the title and type are copied and a column load is started
            // without being awaited, so the property change is raised while the columns are still
            // loading.
            set
            {
                if (_selectedMappingLibrary == value || value == null)
                    return;

                _selectedMappingLibrary = value;
                _settings.MappingLibraryTitle = _selectedMappingLibrary.Title;
                LibraryType = _selectedMappingLibrary.Type;
                GetFieldsAsync(null);
                OnPropertyChanged("SelectedMappingLibrary");
            }
        }

        public SharePointLibraryField SelectedField
        {
            get { return _selectedField; }
            set
            {
                _selectedField = value;
                OnPropertyChanged("SelectedField");
            }
        }

        public string LibraryType
        {
            get { return _libraryType; }
            set
            {
                _libraryType = value;
                OnPropertyChanged("LibraryType");
            }
        }

        public string IsBusyContent
        {
            get { return _isBusyContent; }
            set
            {
                _isBusyContent = value;
                OnPropertyChanged("IsBusyContent");
            }
        }
        
        /// <summary>
        /// Read by most command CanExecute predicates, so setting it true disables Save, the reload
        /// commands and the metadata editors while a load runs.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            set { SetNotifyingProperty(() => IsBusy, ref _isBusy, value); }
        }
        /// <summary>
        /// Always holds the opposite of QuestionsPanelDisable; only the constructor and
        /// ShowQuestions set the pair, and they set both values together each time.
        /// </summary>
        public bool SettingsPanelDisable
        {
            get { return _settingsPanelDisabled; }
            private set { SetNotifyingProperty(() => SettingsPanelDisable, ref _settingsPanelDisabled, value);}
        }

        public bool QuestionsPanelDisable
        {
            get { return _questionsPanelDisabled; }
            private set {SetNotifyingProperty(() => QuestionsPanelDisable, ref _questionsPanelDisabled, value);}
        }

        public ConnectorQuestion SelectedQuestion
        {
            get { return _selectedQuestion; }
            set { SetNotifyingProperty(() => SelectedQuestion, ref _selectedQuestion, value);}
        }

        #endregion

        #region LocalizationResourceStrings

        public string QuestionCaption
        {
            get
            {
                return Resources.QUESTION_CAPTION;
            }
        }

        public string FileTitleCaption
        {
            get
            {
                return Resources.FILE_TITLE_CAPTION;
            }
        }

        public string OverwriteExistingText
        {
            get
            {
                return Resources.OVERWRITE_EXISTING_FILE;
            }
        }

        public string DestinationLibraryCaption
        {
            get
            {
                return Resources.DESTINATION_LIBRARY_CAPTION;
            }
        }

        public string MappingLibraryCaption
        {
            get
            {
                return Resources.MAPPING_LIBRARY_CAPTION;
            }
        }

        public string LibraryTypeCaption
        {
            get
            {
                return Resources.LIBRARY_TYPE_CAPTION;
            }
        }

        public string LibraryFieldsCaption
        {
            get
            {
                return Resources.LIBRARY_FIELDS_CAPTION;
            }
        }

        public string FieldTitleColumnHeading
        {
            get
            {
                return Resources.FIELD_TITLE_COLUMN_HEADING;
            }
        }

        public string ValueColumnHeading
        {
            get
            {
                return Resources.VALUE_COLUMN_HEADING;
            }
        }

        public string FolderCaption
        {
            get
            {
                return Resources.FOLDER_CAPTION;
            }
        }

        public string SaveButtonCaption
        {
            get
            {
                return Resources.SAVE_BUTTON;
            }
        }

        public string CancelButtonCaption
        {
            get
            {
                return Resources.CANCEL_BUTTON;
            }
        }

        public string LogOutButtonCaption
        {
            get
            {
                return Resources.LOG_OUT_BUTTON;
            }
        }

        public string ShowQuestionsCaption
        {
            get
            {
                return Resources.SHOW_QUESTIONS;
            }
        }

        public string HideQuestionsCaption
        {
            get
            {
                return Resources.HIDE_QUESTIONS;
            }
        }

        public string AddQuestionTooltip
        {
            get
            {
                return Resources.TOOLTIP_ADD_QUESTION;
            }
        }

        public string EditQuestionTooltip
        {
            get
            {
                return Resources.TOOLTIP_EDIT_QUESTION;
            }
        }

        public string DeleteQuestionTooltip
        {
            get
            {
                return Resources.TOOLTIP_DELETE_QUESTION;
            }
        }

        public string MoveUpTooltip
        {
            get
            {
                return Resources.TOOLTIP_MOVEUP;
            }
        }

        public string MoveDownTooltip
        {
            get
            {
                return Resources.TOOLTIP_MOVEDOWN;
            }
        }

        public string TagNameCaption
        {
            get
            {
                return Resources.TAG_NAME_CAPTION;
            }
        }

        public string DefaultValueCaption
        {
            get
            {
                return Resources.DEFAULT_VALUE_CAPTION;
            }
        }

        public string RegularExpressionCaption
        {
            get
            {
                return Resources.REGULAR_EXPRESSION_CAPTION;
            }
        }

        public string SampleCaption
        {
            get
            {
                return Resources.SAMPLE_CAPTION;
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Leaves _settings, _accessMethod, _questionFields and every command null, so only members
        /// that do not touch them can be used on this instance.
        /// </summary>
        public SharePointSettingsViewModel() : base(null) { }

        public SharePointSettingsViewModel(Window owner, SharePointSettings settings, ISharepointAccessMethod accessMethod, ICollection<SharePointLibrary> libraries)
            : base(owner)
        {
            // Only the access method and libraries are checked; settings is read on the next lines
            // without a check.
            ValidateNullArgument(accessMethod, "access method");
            ValidateNullArgument(libraries, "libraries");

            _accessMethod = accessMethod;
            // Builds the credentials from the stored user name and password, with the design time
            // URL passed as the third NetworkCredential argument, which is the domain.
            _accessMethod.Credentials = new NetworkCredential(settings.UserName, settings.Password, settings.DesignTimeUrl);

            _settings = settings;

            IsBusy = false;
            LogOutCommand = new RelayCommand(LogOut, o => true);
            SaveCommand = new RelayCommand(Save, o => !IsBusy);
            GetFileNameMetadataCommand = new RelayCommand(GetFileNameMetadata, o => !IsBusy);
            GetFieldValueMetadataCommand = new RelayCommand(GetFieldValueMetadata, o => SelectedField != null);
            GetFieldsCommand = new RelayCommand(GetFieldsAsync, o => !IsBusy && SelectedMappingLibrary != null);
            GetDestinationLibrariesCommand = new RelayCommand(GetDestinationLibrariesAsync, o => !IsBusy);
            GetMappingLibrariesCommand = new RelayCommand(GetMappingLibrariesAsync, o => !IsBusy);
            GetLibraryMetadataCommand = new RelayCommand(GetLibraryMetadata, o => !IsBusy);
            GetFolderMetadataCommand = new RelayCommand(GetFolderMetadata, o => !IsBusy);
            GetFolderCommand = new RelayCommand(GetFolder, o => !IsBusy);
            ShowQuestionsCommand = new RelayCommand(ShowQuestions, o => !IsBusy);
            AddQuestionCommand = new RelayCommand(AddQuestion);
            EditQuestionCommand = new RelayCommand(ConfigureQuestion, o => SelectedQuestion != null);
            DeleteQuestionCommand = new RelayCommand(DeleteQuestion, o => SelectedQuestion != null);
            MoveUpCommand = new RelayCommand(MoveQuestionUp, o => CanMoveQuestionUp());
            MoveDownCommand = new RelayCommand(MoveQuestionDown, o => CanMoveQuestionDown());

            SettingsPanelDisable = true;
            QuestionsPanelDisable = false;

            // Both lists receive the same objects, so selecting one in the mapping list and one in
            // the destination list can refer to the same instance.
            foreach (var library in libraries)
            {
                MappingLibraries.Add(library);
                DestinationLibraries.Add(library);
            }

            foreach (var question in _settings.ConnectorQuestions)
            {
                QuestionsList.Add(question);
            }

            // ToList makes a separate list, so later clears of QuestionsList do not empty
            // _questionFields and the reverse.
            _questionFields = QuestionsList.ToList();

            // The title match is ordinal and case sensitive. When no library matches,
            // FirstOrDefault gives null, the setter ignores it and no columns load until the user
            // picks a library.
            SelectedMappingLibrary = MappingLibraries.FirstOrDefault(lib => string.CompareOrdinal(lib.Title, _settings.MappingLibraryTitle) == 0);
        }

        #endregion

        #region Event Handlers

        private void OnLoggedOutEvent()
        {
            LoggedOutEvent?.Invoke(this, new EventArgs());
        }


        /// <summary>
        /// Throws ArgumentNullException carrying the given name when the value is null; any other
        /// value passes.
        /// </summary>
        public static void ValidateNullArgument(object argumentValue, string argumentName)
        {
            if (argumentValue == null)
            {
                throw new ArgumentNullException(argumentName);
            }
        }

        private void OnSavedEvent()
        {
            SavedEvent?.Invoke(this, new EventArgs());
        }

        private async void GetMappingLibrariesAsync(object obj = null)
        {
            // Fields and LibraryType are cleared first so columns of the previous library are not
            // shown while the list reloads.
            MappingLibraries.Clear();
            Fields.Clear();
            LibraryType = "";

            IsBusyContent = Resources.LOADING_LIBRARIES;
            IsBusy = true;

            try
            {
                // The load runs on a worker thread and fills MappingLibraries directly from there.
                await Task.Run(() =>
                {
                    _accessMethod.LoadLibraries(MappingLibraries);
                });

                // SingleOrDefault throws when two libraries share the saved title; that exception
                // lands in the general catch below and is shown as an alert. A single match goes
                // through the SelectedMappingLibrary setter, which starts the column load.
                SelectedMappingLibrary = MappingLibraries.SingleOrDefault(lib => string.CompareOrdinal(lib.Title, _settings.MappingLibraryTitle) == 0);
            }
            catch (OperationCanceledException ex)
            {
                IsBusy = false;
                Logger.Error(ex.Message);
                TelerikWindowManager.Alert("SharePoint", ex.Message);
            }
            catch (Exception ex)
            {
                IsBusy = false;
                // When an inner exception is present its message is logged and shown in place of
                // the outer one.
                if (ex.InnerException != null)
                {
                    Logger.Error(ex.InnerException.Message);
                    TelerikWindowManager.Alert("SharePoint", ex.InnerException.Message);
                }
                else
                {
                    Logger.Error(ex.Message);
                    TelerikWindowManager.Alert("SharePoint", ex.Message);
                }
            }
            finally
            {
                // Runs after either catch as well, so IsBusy is always false once the method ends,
                // whether the load succeeded or failed.
                IsBusy = false;
            }
        }

        private async void GetDestinationLibrariesAsync(object obj)
        {
            // The destination title is captured before the list is cleared and written back once
            // the reload finishes, which restores it and raises the change notification again
            // after the new entries are in place.
            var currentValue = DestinationLibrary;
            DestinationLibraries.Clear();
            IsBusyContent = Resources.LOADING_LIBRARIES;
            IsBusy = true;

            try
            {
                await Task.Run(() => LoadLibraries(DestinationLibraries));
                DestinationLibrary = currentValue;
            }
            catch (OperationCanceledException ex)
            {
                IsBusy = false;
                Logger.Error(ex.Message);
                TelerikWindowManager.Alert("SharePoint", ex.Message);
            }
            catch (Exception ex)
            {
                IsBusy = false;
                if (ex.InnerException != null)
                {
                    Logger.Error(ex.InnerException.Message);
                    TelerikWindowManager.Alert("SharePoint", ex.InnerException.Message);
                }
                else
                {
                    Logger.Error(ex.Message);
                    TelerikWindowManager.Alert("SharePoint", ex.Message);
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Async void: callers such as the SelectedMappingLibrary setter cannot await it, and
        /// exceptions do not reach them; they are logged and shown as alerts here.
        /// </summary>
        private async void GetFieldsAsync(object obj)
        {
            try
            {
                // IsBusy is not set here; LoadFields sets it and the busy text from the worker
                // thread, and finally clears it.
                await Task.Run(() =>
                {
                    LoadFields();
                });
            }
            catch (OperationCanceledException ex)
            {
                IsBusy = false;
                Logger.Error(ex.Message);
                TelerikWindowManager.Alert("SharePoint", ex.Message);
            }
            catch (Exception ex)
            {
                IsBusy = false;
                if (ex.InnerException != null)
                {
                    Logger.Error(ex.InnerException.Message);
                    TelerikWindowManager.Alert("SharePoint", ex.InnerException.Message);
                }
                else
                {
                    Logger.Error(ex.Message);
                    TelerikWindowManager.Alert("SharePoint", ex.Message);
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void GetFolder(object obj)
        {
            // Folders are browsed in the selected mapping library, not in the destination library,
            // so a mapping library must be chosen first.
            if (_selectedMappingLibrary == null)
            {
                TelerikWindowManager.Alert("SharePoint", Resources.SELECT_MAPPING_LIBRARY_TOOLTIP);
                return;
            }


            var viewer = new SharePointFolders(Owner, _accessMethod, _selectedMappingLibrary.Title);
            var result = viewer.ShowDialog();
            // ShowDialog returns a nullable bool; only an explicit true changes DestinationFolder,
            // so closing or cancelling keeps the old value.
            if (result.HasValue && result.Value)
            {
                DestinationFolder = viewer.Folder;
            }
        }

        private void GetQuestionList(object o)
        {
            // The dialog works on a copy of the list, so cancelling leaves QuestionsList
            // untouched; only an explicit true result replaces its contents.
            var questions = QuestionsList.ToList();
            var questionsWindow = new QuestionSetting(Owner, questions);
            bool? result = questionsWindow.ShowDialog();

            if (result != true)
                return;

            QuestionsList.Clear();


            foreach (var question in questions)
            {
                QuestionsList.Add(question);
            }
        }

        private void GetFolderMetadata(object obj)
        {
            // The expression editor offers only question tags, so with no questions there is
            // nothing to insert and an alert is shown in its place.
            if (QuestionsList.Count > 0)
            {
                var exp = string.Empty;
                // A null folder is passed as an empty string; on cancel ShowExpressionEditor
                // returns false and the folder stays as it was.
                if (ShowExpressionEditor(DestinationFolder ?? "", out exp))
                {
                    DestinationFolder = exp;
                }
            }
            else
            {
                TelerikWindowManager.Alert("SharePoint", string.Format(Resources.SELECT_METADATA_TOOLTIP, Resources.SETTINGS_FOLDER));
            }
        }

        private void GetLibraryMetadata(object obj)
        {
            if (QuestionsList.Count > 0)
            {
                var exp = string.Empty;
                // The destination library title can be an expression built from question tags
                // rather than a literal library title.
                if (ShowExpressionEditor(DestinationLibrary ?? "", out exp))
                {
                    DestinationLibrary = exp;
                }
            }
            else
            {
                TelerikWindowManager.Alert("SharePoint", string.Format(Resources.SELECT_METADATA_TOOLTIP, Resources.SETTINGS_LIBRARY));
            }
        }

        private void GetFileNameMetadata(object obj)
        {
            if (QuestionsList.Count > 0)
            {
                var exp = string.Empty;
                if (ShowExpressionEditor(FileName ?? "", out exp))
                {
                    FileName = exp;
                }
            }
            else
            {
                TelerikWindowManager.Alert("SharePoint", string.Format(Resources.SELECT_METADATA_TOOLTIP, Resources.SETTINGS_FILE_NAME));
            }
        }

        /// <summary>
        /// The command is enabled only while SelectedField is not null, which this method relies on
        /// when it reads SelectedField.Value.
        /// </summary>
        private void GetFieldValueMetadata(object obj)
        {
            if (QuestionsList.Count > 0)
            {
                var exp = string.Empty;
                if (ShowExpressionEditor(SelectedField.Value ?? "", out exp))
                {
                    SelectedField.Value = exp;
                }
            }
            else
            {
                TelerikWindowManager.Alert("SharePoint", string.Format(Resources.SELECT_METADATA_TOOLTIP, Resources.FIELD_VALUE_CAPTION));
            }
        }

        private bool ShowExpressionEditor(string currentExpression, out string newExpression)
        {
            // Set first so the out value equals the input whenever the dialog is cancelled.
            newExpression = currentExpression;

            // The current expression is passed both to the constructor and through the Expression
            // initializer.
            var editorwindow = new MetadataEditorWindow(GetTags(), currentExpression) {Expression = currentExpression };
            var result = editorwindow.ShowDialog();
            if (result.HasValue && result.Value)
            {
                newExpression = editorwindow.Expression;
                return true;
            }
            return false;
        }

        private IEnumerable<IMetadataItem> GetTags()
        {
            return BuildQuestionTagsList(QuestionsList);
        }

        /// <summary>
        /// Builds one MetadataItem per question, typed as File, with the tooltip falling back to
        /// the tag name when the tooltip is null or whitespace. For example, a question with tag
        /// name "Invoice" and a blank tooltip becomes an item whose tooltip is "Invoice". The list
        /// is then sorted with TagComparer, so the editor does not show questions in their list
        /// order.
        /// </summary>
        private List<IMetadataItem> BuildQuestionTagsList(ThreadSafeObservableCollection<ConnectorQuestion> qList)
        {
            var tagList = new List<IMetadataItem>();

            foreach (var question in qList)
            {
                tagList.Add(new MetadataItem(question.TagName, question.Sample, MetadataType.File, string.IsNullOrWhiteSpace(question.Tooltip) ? question.TagName : question.Tooltip, false));
            }
            tagList.Sort(new TagComparer());
            return tagList;
        }

        private void LoadLibraries(ICollection<SharePointLibrary> libraries)
        {
            _accessMethod.LoadLibraries(libraries);
        }

        /// <summary>
        /// Runs on a worker thread via GetFieldsAsync.
        /// </summary>
        private void LoadFields()
        {
            IsBusy = true;
            IsBusyContent = Resources.LOADING_FIELDS;
            Fields.Clear();
            // The stored fields are passed in before they are replaced below, together with the
            // library and its title, and the results go into Fields.
            _accessMethod.LoadColumnChoices(SelectedMappingLibrary, _settings.Fields, _settings.MappingLibraryTitle,Fields);

            // Replaces the stored fields with everything just loaded, including entries with an
            // empty Value; Save later drops those.
            _settings.Fields.Clear();
            _settings.Fields.AddRange(Fields);
        }

        /// <summary>
        /// False for no selection or for the last item. With three questions and the one at index 2
        /// selected, IndexOf gives 2, which equals Count - 1, so move down is disabled.
        /// </summary>
        private bool CanMoveQuestionDown()
        {
            return SelectedQuestion != null && QuestionsList.IndexOf(SelectedQuestion) != QuestionsList.Count - 1;
        }

        /// <summary>
        /// False for no selection or for the first item, so MoveQuestionUp never moves index 0 to
        /// -1.
        /// </summary>
        private bool CanMoveQuestionUp()
        {
            return SelectedQuestion != null && QuestionsList.IndexOf(SelectedQuestion) != 0;
        }

        /// <summary>
        /// Toggles which panel is disabled; the two flags always take opposite values, and the
        /// constructor starts with the settings panel disabled.
        /// </summary>
        private void ShowQuestions(object obj)
        {
            if (SettingsPanelDisable)
            {
                SettingsPanelDisable = false;
                QuestionsPanelDisable = true;
            }
            else
            {
                SettingsPanelDisable = true;
                QuestionsPanelDisable = false;
            }
        }

        private void AddQuestion(object obj)
        {
            // The question dialog edits a copy; only on an explicit true result is that copy,
            // including the new question, written to _questionFields and republished.
            var newQuestions = QuestionsList.ToList();
            var newQuestion = new QuestionSetup(Owner,newQuestions);
            bool? result = newQuestion.ShowDialog();

            if (result != true)
                return;

            _questionFields.Clear();

            foreach (var question in newQuestions)
            {
                _questionFields.Add(question);
            }

            LoadQuestions();
        }

        private void DeleteQuestion(object obj)
        {
            var confirmDeletion = false;
            // The yes callback is the only place that sets the flag, and the flag is read as soon
            // as Confirm returns, so the question is removed only if that callback has run by
            // then.
            TelerikWindowManager.Confirm(Resources.MAIN_WINDOW_CAPTION, Resources.DELETE_SELECTED_QUESTION,
                () => { confirmDeletion = true; },
                ()=>{},
                Owner,
                Resources.YES_BUTTON,
                Resources.NO_BUTTON);

            if (!confirmDeletion)
                return;

            // Removal is by reference in _questionFields; LoadQuestions then rebuilds
            // QuestionsList without the question.
            _questionFields.Remove(SelectedQuestion);
            SelectedQuestion = null;


            LoadQuestions();
        }

        private void ConfigureQuestion(object obj)
        {
            var newQuestions = QuestionsList.ToList();
            // The dialog gets the selected question and its current index along with the copied
            // list.
            var newQuestion = new QuestionSetup(Owner,newQuestions, SelectedQuestion, QuestionsList.IndexOf(SelectedQuestion));
            bool? result = newQuestion.ShowDialog();

            if (result != true)
                return;

            _questionFields.Clear();
            foreach (var question in newQuestions)
            {
                _questionFields.Add(question);
            }

            // The finally reselects the question even if LoadQuestions throws.
            try
            {
                LoadQuestions();
            }   
            finally
            {
                // Matches by reference: if the edited question is the same instance that is back
                // in the list, it stays selected; if it was replaced by another instance,
                // SelectedQuestion becomes null.
                SelectedQuestion = QuestionsList.SingleOrDefault(q => q == SelectedQuestion);
            }
        }

        private void MoveQuestionUp(object obj)
        {
            var selectedIndex = QuestionsList.IndexOf(SelectedQuestion);
            // With questions A, B, C and B selected at index 1, this calls Move(1, 0), giving B,
            // A, C. The CanExecute check keeps index 0 from reaching here.
            QuestionsList.Move(selectedIndex, selectedIndex - 1);
            ReorderQuestions();
        }

        private void MoveQuestionDown(object obj)
        {
            var selectedIndex = QuestionsList.IndexOf(SelectedQuestion);
            // The CanExecute check keeps the last index from reaching here, so selectedIndex + 1
            // stays within the list.
            QuestionsList.Move(selectedIndex, selectedIndex + 1);
            ReorderQuestions();
        }

        /// <summary>
        /// Copies the new QuestionsList order back into _questionFields, so a later LoadQuestions
        /// after add, edit or delete keeps the moved order.
        /// </summary>
        private void ReorderQuestions()
        {
            _questionFields.Clear();
            foreach (var questionTemp in QuestionsList)
            {
                _questionFields.Add(questionTemp);
            }
        }

        public void LoadQuestions()
        {
            // QuestionsList is cleared before the null check, so an instance built by the
            // parameterless constructor ends up with an empty list.
            QuestionsList.Clear();
            if(_questionFields == null)
                return;

            foreach (var question in _questionFields)
            {
                QuestionsList.Add(question);
            }
        }

        private void Save(object obj)
        {
            _settings.Fields.Clear();

            // Only fields with a non-empty Value are kept; columns the user left blank are dropped
            // from the stored settings.
            foreach (var field in Fields.Where(f => !string.IsNullOrEmpty(f.Value)))
                _settings.Fields.Add(field);

            _settings.ConnectorQuestions.Clear();
            // Questions are stored in their current display order, which includes any moves made
            // with MoveUpCommand and MoveDownCommand.
            foreach (var questionTemp in QuestionsList)
            {
                _settings.ConnectorQuestions.Add(questionTemp);
            }

            // File name, overwrite, destination and mapping title were already written into
            // _settings by their setters, so the event is raised only after fields and questions
            // are copied too.
            OnSavedEvent();
        }

        /// <summary>
        /// Only raises LoggedOutEvent; the command is always enabled, even while a load is running.
        /// </summary>
        private void LogOut(object obj)
        {
            OnLoggedOutEvent();
        }

        #endregion
    }
}
