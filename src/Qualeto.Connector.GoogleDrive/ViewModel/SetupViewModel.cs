/*
 * A WPF view model for setting up the Google Drive connector: it reads and writes a Settings
 * object through notifying properties, keeps an ordered list of connector questions, and lets the
 * user pick a target folder, build title and sub-folder expressions from question tags, and
 * connect to one of the named connections. Questions are held twice: _questionFields is the
 * working copy and QuestionsList is the bound collection. Add, edit and delete change
 * _questionFields and then LoadQuestions copies it into QuestionsList, while moves change
 * QuestionsList and ReorderQuestions copies it back. Settings must be assigned before Loaded or
 * any settings-backed property is used, and Save copies the current QuestionsList order into
 * Settings before calling the save callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Diagnostics;
using System.Windows.Input;
using Qualeto.Connector.GoogleDrive.Model;
using Qualeto.Connector.GoogleDrive.Properties;
using Qualeto.Connector.GoogleDrive.View;
using Qualeto.Metadata.Ui.Models;
using Qualeto.Metadata.Ui.Views;
using Qualeto.Question.Models;
using Qualeto.Question.Views;
using Qualeto.Connector;
using Qualeto.Types;
using ScannerVision.Client.Ui.Common;
using ScannerVision.Client.Ui.Common.ViewModels;

namespace Qualeto.Connector.GoogleDrive.ViewModel
{
    public class SetupViewModel : GoogleDriveViewModelBase
    {
        private readonly IConnectionServices _connectionServices;
        private readonly Action _saveAction;
        /// <summary>
        /// Working copy of the questions, kept in the order the user sees; it is null when the
        /// parameterless constructor is used, which LoadQuestions tolerates.
        /// </summary>
        private readonly ICollection<ConnectorQuestion> _questionFields;

        private bool _isBusy;
        private string _isBusyContent;
        /// <summary>
        /// The two panel flags are swapped together by ShowQuestions, so after the main constructor
        /// exactly one of them is true.
        /// </summary>
        private bool _settingsPanelDisabled;
        private bool _questionsPanelDisabled;
        private ConnectorQuestion _selectedQuestion;

        /// <summary>
        /// Leaves every command, the callbacks and _questionFields unset, so only bindings that
        /// need none of them work with this instance.
        /// </summary>
        public SetupViewModel()
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="SetupViewModel"/> class.
        /// </summary>
        public SetupViewModel(Window owner, GoogleDrive googleDrive, IConnectionServices connectionServices, Action saveAction, Action closeAction)
            : base(owner, googleDrive, closeAction)
        {
            _connectionServices = connectionServices;
            _saveAction = saveAction;


            // Connecting is allowed only when not busy, when the current drive is not already
            // connected to the chosen id, and when that id is a key of Connections, which asks the
            // connection service afresh on each evaluation.
            AuthenticateCommand = new RelayCommand(Connect, o => !IsBusy && !Connected() &&
                !string.IsNullOrWhiteSpace(ConnectionId) &&
                Connections.ContainsKey(ConnectionId)
            );
            // Both expression editors are always enabled; the check for at least one question
            // happens inside the handlers, which show an alert instead.
            ShowFolderExpressionEditorCommand = new RelayCommand(ShowFolderExpressionEditor, o => true);
            ShowTitleExpressionEditorCommand = new RelayCommand(ShowTitleExpressionEditor, o => true);
            // Folder selection needs a live connection to the chosen id but, unlike Save, does not
            // check IsBusy.
            SelectFolderCommand = new RelayCommand(SelectFolder, o => Connected());
            ShowQuestionsCommand = new RelayCommand(ShowQuestions, o => !IsBusy);
            SaveCommand = new RelayCommand(Save, o => !IsBusy && Connected());

            AddQuestionCommand = new RelayCommand(AddQuestion);
            EditQuestionCommand = new RelayCommand(ConfigureQuestion, o => SelectedQuestion != null);
            DeleteQuestionCommand = new RelayCommand(DeleteQuestion, o => SelectedQuestion != null);
            // Move commands are disabled at the list ends, using the index of the selected
            // question.
            MoveUpCommand = new RelayCommand(MoveQuestionUp, o => CanMoveQuestionUp());
            MoveDownCommand = new RelayCommand(MoveQuestionDown, o => CanMoveQuestionDown());

            SettingsPanelDisable = true;
            QuestionsPanelDisable = false;
            // The auto-property initializer of QuestionsList runs before this body, so the list is
            // still empty here and _questionFields starts as an empty list that Loaded fills.
            _questionFields = QuestionsList.ToList();
        }

        /// <summary>
        /// True only when the current drive reports a connection and its connected id equals
        /// ConnectionId ignoring case, so "Abc" and "ABC" match, while an empty or null
        /// ConnectionId is never connected.
        /// </summary>
        private bool Connected()
        {
            return this.GoogleDrive.Connected &&
                !String.IsNullOrEmpty(ConnectionId) &&
                String.Compare(this.GoogleDrive.ConnectedId, ConnectionId, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// False for the last item: with three questions and the one at index 2 selected, IndexOf
        /// gives 2, which equals Count - 1.
        /// </summary>
        private bool CanMoveQuestionDown()
        {
            return SelectedQuestion != null && !(QuestionsList.IndexOf(SelectedQuestion) == (QuestionsList.Count - 1));
        }

        private bool CanMoveQuestionUp()
        {
            return SelectedQuestion != null && QuestionsList.IndexOf(SelectedQuestion) != 0;
        }

        /// <summary>
        /// Rebuilds Settings.ConnectorQuestions from the displayed order, so moves made in the list
        /// are kept; any exception from the copy or the save callback is shown as an alert with its
        /// message and not rethrown.
        /// </summary>
        private void Save(object obj)
        {
            try
            {
                Settings.ConnectorQuestions.Clear();
                foreach (var que in QuestionsList)
                {
                    Settings.ConnectorQuestions.Add(que);
                }
                _saveAction();
            }
            catch (Exception ex)
            {
                TelerikWindowManager.Alert(Resources.ERROR_CAPTION, ex.Message);
            }
        }

        /// <summary>
        /// Bound collection; LoadQuestions rebuilds it from _questionFields, while MoveQuestionUp
        /// and MoveQuestionDown reorder it in place.
        /// </summary>
        public ThreadSafeObservableCollection<ConnectorQuestion> QuestionsList { get; } = new ThreadSafeObservableCollection<ConnectorQuestion>();

        /// <summary>
        /// The editor offers question tags only, so it needs at least one question; a null
        /// SubFolder is passed as an empty string, and SubFolder changes only when the editor is
        /// confirmed.
        /// </summary>
        public void ShowFolderExpressionEditor(object obj)
        {
            if (QuestionsList.Count > 0)
            {
                string newFolderSubPathExpression;
                if (ShowExpressionEditor(SubFolder ?? "", out newFolderSubPathExpression))
                {
                    SubFolder = newFolderSubPathExpression;
                }
            }
            else
            {
                TelerikWindowManager.Alert(WindowCaption, String.Format(Resources.SELECT_METADATA_TOOLTIP, Resources.SUB_FOLDER_CAPTION));
            }
        }

        /// <summary>
        /// Same flow as the folder editor but for the document title.
        /// </summary>
        private void ShowTitleExpressionEditor(object obj)
        {
            if (QuestionsList.Count > 0)
            {
                string newTitleExpression;
                if (ShowExpressionEditor(Title ?? "", out newTitleExpression))
                {
                    Title = newTitleExpression;
                }
            }
            else
            {
                TelerikWindowManager.Alert(WindowCaption, String.Format(Resources.SELECT_METADATA_TOOLTIP, Resources.DOCUMENT_TITLE_CAPTION));
            }
        }

        /// <summary>
        /// Only a dialog result of true applies the chosen folder; false or null leaves the
        /// settings unchanged.
        /// </summary>
        private void SelectFolder(object obj)
        {
            SelectFolderView selectFolderView = new SelectFolderView(Owner, this.GoogleDrive);
            bool? dlgResult = selectFolderView.ShowDialog();

            if (dlgResult.HasValue && dlgResult.Value)
            {
                SetFolder(selectFolderView.SelectedFolder);
            }
        }

        /// <summary>
        /// Swaps the two panel flags, showing either the settings panel or the questions panel.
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
        
        /// <summary>
        /// The dialog gets a copy of the list, a null question and index -1; only when it returns
        /// true is that same list taken as the new content of _questionFields and shown through
        /// LoadQuestions, so a cancel leaves everything as it was.
        /// </summary>
        private void AddQuestion(object obj)
        {
            var questionList = QuestionsList.ToList();
            var view = new QuestionSetup(Owner, questionList, null, -1);

            bool? dlgResult = view.ShowDialog();

            if (dlgResult != true)
            {
                return;        // canceled 
            }

            _questionFields.Clear();

            foreach (var question in questionList)
            {
                _questionFields.Add(question);
            }
            LoadQuestions();
        }

        /// <summary>
        /// Deletion goes ahead only if the yes callback has set confirmDeletion by the time Confirm
        /// returns; the selection is cleared before the list is rebuilt.
        /// </summary>
        private void DeleteQuestion(object obj)
        {
            var confirmDeletion = false;
            TelerikWindowManager.Confirm(Resources.MAIN_WINDOW_CAPTION, Resources.DELETE_SELECTED_QUESTION, () => { confirmDeletion = true; }, () => { }, Owner, Resources.YES_BUTTON, Resources.NO_BUTTON);

            if (!confirmDeletion) return;

            _questionFields.Remove(SelectedQuestion);
            SelectedQuestion = null;
            LoadQuestions();
        }

        /// <summary>
        /// Passes the selected question and its index to the dialog and, on a true result, takes
        /// the dialog's list as the new content.
        /// </summary>
        private void ConfigureQuestion(object obj)
        {
            var questionList = QuestionsList.ToList();

            QuestionSetup view = new QuestionSetup(Owner, questionList, SelectedQuestion, QuestionsList.IndexOf(SelectedQuestion));

            bool? dlgResult = view.ShowDialog();

            if (dlgResult != true)
            {
                return;        // canceled 
            }
            _questionFields.Clear();
            foreach (var question in questionList)
            {
                _questionFields.Add(question);
            }
            try
            {
                LoadQuestions();
            }
            finally
            {
                // Runs even if LoadQuestions throws; it reselects the question with ==, giving
                // null when no item matches and throwing InvalidOperationException if more than
                // one matches.
                SelectedQuestion = QuestionsList.SingleOrDefault(q => q == SelectedQuestion);
            }
        }

        /// <summary>
        /// Moves the selected item inside the bound list, e.g. [A, B, C] with B selected becomes
        /// [B, A, C], then mirrors that order into _questionFields.
        /// </summary>
        private void MoveQuestionUp(object obj)
        {
            int selectedIndex = QuestionsList.IndexOf(SelectedQuestion);
            QuestionsList.Move(selectedIndex, selectedIndex - 1);
            ReorderQuestions();
        }

        private void MoveQuestionDown(object obj)
        {
            int selectedIndex = QuestionsList.IndexOf(SelectedQuestion);
            QuestionsList.Move(selectedIndex, selectedIndex + 1);
            ReorderQuestions();
        }

        /// <summary>
        /// Without this copy the next add, edit or delete would reload _questionFields and bring
        /// back the order from before the move.
        /// </summary>
        private void ReorderQuestions()
        {
            _questionFields.Clear();
            foreach (var que in QuestionsList)
            {
                _questionFields.Add(que);
            }
        }

        /// <summary>
        /// The list is cleared before the null check, so a null _questionFields leaves it empty.
        /// </summary>
        public void LoadQuestions()
        {
            QuestionsList.Clear();
            if (_questionFields == null)
                return;
            foreach (var q in _questionFields)
            {
                QuestionsList.Add(q);
            }
        }

        /// <summary>
        /// newExpression starts as the current text, so a cancelled or closed dialog returns false
        /// and the caller keeps its value; the tags offered come from the current questions.
        /// </summary>
        private bool ShowExpressionEditor(string currentExpression, out string newExpression)
        {
            newExpression = currentExpression;
            var tagEditorWindow = new MetadataEditorWindow(GetTags(), currentExpression)
            {
                Expression = currentExpression
            };
            var result = tagEditorWindow.ShowDialog();

            if (!result.HasValue || !result.Value)
                return false;
            newExpression = tagEditorWindow.Expression;

            return true;
        }

        private IEnumerable<IMetadataItem> GetTags()
        {
            return BuildQuestionTagsList(QuestionsList);
        }

        /// <summary>
        /// Builds one tag per question, using the tag name as tooltip when Tooltip is blank, then
        /// sorts with TagComparer.
        /// </summary>
        private List<IMetadataItem> BuildQuestionTagsList(ThreadSafeObservableCollection<ConnectorQuestion> qList)
        {
            var list = new List<IMetadataItem >();
            foreach (var q in qList)
            {
                list.Add(new MetadataItem(q.TagName, q.Sample, MetadataType.Question, string.IsNullOrWhiteSpace(q.Tooltip) ? q.TagName : q.Tooltip, false));
            }
            list.Sort(new TagComparer());
            return list;
        }

        /// <summary>
        /// Stores the drive and folder ids, then builds a display path by following the first
        /// parent of each folder until a root folder or a folder with no parent.
        /// </summary>
        private void SetFolder(GoogleDriveFolder googleDriveFolder)
        {
            Settings.DriveId = googleDriveFolder.DriveId;
            Settings.FolderId = googleDriveFolder.Id;
            var folder = googleDriveFolder;
            var topFolder = folder;
            var path = "\\"; // root
            while (folder != null && !folder.IsRoot)
            {
                topFolder = folder;
                folder = folder.Parents.FirstOrDefault();
                // Trace for Reports under Team under a root: start "\", then "Reports\", then
                // "Team\Reports\"; the separator is skipped only while the path is still the lone
                // backslash.
                path = topFolder.Name + (path != @"\" ? @"\" : string.Empty) + path;
            }
            // A selected root keeps "\"; otherwise a leading backslash is added, and a second one
            // when the top folder is not of type MyDrive, giving "\Team\Reports\" or
            // "\\Team\Reports\".
            if (path != @"\")
                path = (topFolder.FolderType != GoogleFolderType.MyDrive ? "\\" : string.Empty) + "\\" + path;
            Settings.FolderDisplay = path;
            Folder = Settings.FolderDisplay;
        }


        /// <summary>
        /// Appends the saved questions to _questionFields without clearing it, so it expects the
        /// working list to be empty, then shows them and raises the busy indicator.
        /// </summary>
        public void Loaded()
        {
            foreach (var question in Settings.ConnectorQuestions) _questionFields.Add(question);
            LoadQuestions();
            IsBusyContent = Resources.CONNECTING_TO_GOOGLE;
            IsBusy = true;

            // Restarts the timeout so a previous timer cannot fire during this load; TimeoutAction
            // runs if the timer expires first.
            StopTimer();
            StartTimer(60, TimeoutAction);

            // The continuation runs on the synchronization context captured here, so Loaded must
            // be called from a thread that has one, or FromCurrentSynchronizationContext throws
            // InvalidOperationException; it stops the timer, clears busy and asks WPF to
            // re-evaluate command states.
            Task.Factory.StartNew(() => { })
                .ContinueWith(task =>
                {
                    StopTimer();
                    IsBusy = false;
                    CommandManager.InvalidateRequerySuggested();
                    if (task.Exception == null)
                    {
                        return;
                    }
                    if (task.Exception.InnerException != null)
                    {
                        TelerikWindowManager.Alert(WindowCaption, GetExceptionMessage(task.Exception.InnerException));
                    }
                    else
                    {
                        TelerikWindowManager.Alert(WindowCaption, Resources.CONNECTION_TO_GOOGLE_ERROR);
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Cancels the current drive's work, drops the busy indicator and tells the user the
        /// connection timed out.
        /// </summary>
        private void TimeoutAction()
        {
            this.GoogleDrive.Cancel();
            IsBusy = false;
            TelerikWindowManager.Alert(WindowCaption, Resources.CONNECTION_TIMEOUT);
        }

        #region Properties

        /// <summary>
        /// Backing store for most properties below; their getters dereference it, so reading them
        /// while it is null throws NullReferenceException.
        /// </summary>
        public GoogleDriveConnectorSettings Settings { get; set; }

        public string SubFolder
        {
            get
            {
                return Settings.SubFolder;
            }
            set
            {
                Settings.SubFolder = value;
                this.OnPropertyChanged("SubFolder");
            }
        }

        public string Title
        {
            get
            {
                return Settings.Title;
            }
            set
            {
                Settings.Title = value;
                this.OnPropertyChanged("Title");
            }
        }

        public string Folder
        {
            get
            {
                // An empty display path is shown as a single backslash; null is returned
                // unchanged.
                return Settings.FolderDisplay == string.Empty ? @"\" : Settings.FolderDisplay;
            }
            set
            {
                Settings.FolderDisplay = value;
                this.OnPropertyChanged("Folder");
            }
        }

        public bool OverWriteIfExists
        {
            get
            {
                return Settings.OverwriteIfExists;
            }
            set
            {
                Settings.OverwriteIfExists = value;
                this.OnPropertyChanged("OverWriteIfExists");
            }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                this.OnPropertyChanged("IsBusy");
            }
        }

        public string IsBusyContent
        {
            get { return _isBusyContent; }
            set
            {
                _isBusyContent = value;
                this.OnPropertyChanged("IsBusyContent");
            }
        }

        public string DriveId
        {
            get
            {
                return Settings.DriveId;
            }
            set
            {
                Settings.DriveId = value;
                this.OnPropertyChanged("DriveId");
            }
        }

        /// <summary>
        /// Feeds both Connected and the AuthenticateCommand check, which compare the current drive
        /// against this id.
        /// </summary>
        public string ConnectionId
        {
            get
            {
                return Settings.ConnectionId;
            }
            set
            {
                Settings.ConnectionId = value;
                this.OnPropertyChanged("ConnectionId");
            }
        }

        public bool SettingsPanelDisable
        {
            get { return _settingsPanelDisabled; }
            private set { base.SetNotifyingProperty(() => SettingsPanelDisable, ref _settingsPanelDisabled, value); }
        }

        public bool QuestionsPanelDisable
        {
            get { return _questionsPanelDisabled; }
            private set { base.SetNotifyingProperty(() => QuestionsPanelDisable, ref _questionsPanelDisabled, value); }
        }

        public ConnectorQuestion SelectedQuestion
        {
            get { return _selectedQuestion; }
            set
            {
                SetNotifyingProperty(() => SelectedQuestion, ref _selectedQuestion, value);
            }
        }

        /// <summary>
        /// Read from the connection service on every access, including each evaluation of
        /// AuthenticateCommand.
        /// </summary>
        public IReadOnlyDictionary<string, string> Connections
        {
            get
            {
                return _connectionServices.GetConnections();
            }
        }

        #endregion Properties

        #region Commands

        /// <summary>
        /// Builds a new drive from the current Settings and replaces the old one only after
        /// ConnectAsync succeeds; on failure the new drive is disposed and the exception reaches
        /// the outer catch, which alerts and leaves the existing drive in place.
        /// </summary>
        public async void Connect(object obj)
        {
            try
            {
                var drive = new GoogleDrive(_connectionServices, Settings);
                try
                {
                    var stopWatch = new Stopwatch();
                    stopWatch.Start();
                    IsBusy = true;

                    // The next line trigger the Exception (if it need to trigger it) to prevent disposing a correct drive when reconnecting
                    await drive.ConnectAsync();
                    // Prevent flicker by ensuring some time is used connecting(otherwhise it go up and down too rapidly)
                    await Task.Delay(Math.Max(1000 - (int)stopWatch.ElapsedMilliseconds, 0));
                }
                catch (Exception)
                {
                    drive.Dispose();
                    throw;
                }
                finally
                {
                    // IsBusy is cleared before the drive swap, so command states are refreshed
                    // explicitly after the swap.
                    IsBusy = false;
                }


                // The old drive is disposed only after the new one is connected, so a failed
                // attempt never loses a working connection.
                GoogleDrive.Dispose();
                GoogleDrive = drive;
                CommandManager.InvalidateRequerySuggested();
            }
            catch (Exception ex)
            {
                TelerikWindowManager.Alert(Resources.CONNECTION_ERROR_CAPTION, ex.Message);
            }
        }

        public RelayCommand AuthenticateCommand { get; set; }
        public ICommand BrowseOutputDirectoryCommand { get; set; }
        public ICommand ShowFolderExpressionEditorCommand { get; set; }
        public ICommand ShowTitleExpressionEditorCommand { get; set; }
        public ICommand SelectFolderCommand { get; set; }
        public ICommand SaveCommand { get; }
        public ICommand ShowQuestionsCommand { get; }
        public ICommand AddQuestionCommand { get; }
        public ICommand EditQuestionCommand { get; }
        public ICommand DeleteQuestionCommand { get; }
        public ICommand MoveUpCommand { get; }
        public ICommand MoveDownCommand { get; }
        #endregion Commands

        #region Captions
        /// <summary>
        /// Captions and tooltips read the resource strings on every access, so bindings pick up
        /// whatever Resources returns at that moment.
        /// </summary>
        public string QuestionCaption { get { return Resources.QUESTION_CAPTION; } }
        public string WindowCaption { get { return Resources.MAIN_WINDOW_CAPTION; } }
        public string DocumentCaption { get { return Resources.DOCUMENT_CAPTION; } }
        public string DocumentTitleCaption { get { return Resources.DOCUMENT_TITLE_CAPTION; } }
        public string FolderCaption { get { return Resources.FOLDER_CAPTION; } }
        public string SubFolderCaption { get { return Resources.SUB_FOLDER_CAPTION; } }

        public string SaveCaption { get { return Resources.SAVE_CAPTION; } }

        public string CancelCaption { get { return Resources.CANCEL_CAPTION; } }

        public string OverwriteIfExistsCaption { get { return Resources.OVERWRITE_IF_EXISTS; } }

        public string ConnectionCaption { get { return Resources.CONNECTION; } }
        public string ConnectionNameCaption { get { return Resources.CONNECTION_NAME; } }
        public string ConnectCaption { get { return Resources.CONNECT; } }

        public string ShowQuestionsCaption { get { return Resources.SHOW_QUESTIONS; } }
        public string HideQuestionsCaption { get { return Resources.HIDE_QUESTIONS; } }
        public string AddQuestionTooltip { get { return Resources.TOOLTIP_ADD_QUESTION; } }
        public string EditQuestionTooltip { get { return Resources.TOOLTIP_EDIT_QUESTION; } }
        public string DeleteQuestionTooltip { get { return Resources.TOOLTIP_DELETE_QUESTION; } }
        public string MoveUpTooltip { get { return Resources.TOOLTIP_MOVEUP; } }
        public string MoveDownTooltip { get { return Resources.TOOLTIP_MOVEDOWN; } }
        public string TagNameCaption { get { return Resources.TAG_NAME_CAPTION; } }
        public string DefaultValueCaption { get { return Resources.DEFAULT_VALUE_CAPTION; } }
        public string RegularExpressionCaption { get { return Resources.REGULAR_EXPRESSION_CAPTION; } }
        public string SampleCaption { get { return Resources.SAMPLE_CAPTION; } }
        #endregion Captions
    }
}
