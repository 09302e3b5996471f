/*
 * Backs the settings step. It copies the stored settings into editable properties and lets the
 * user pick a bucket and browse its folders through the authenticated client. It also builds
 * folder and file name expressions from question tags and edits the question list. Nothing reaches
 * the settings object until Save passes validation, copies every value back and raises SavedEvent.
 * LogOutCommand only raises LoggedOutEvent and leaves the settings unchanged. The client comes
 * from the login step and is used only to list folders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Amazon.S3;
using Amazon.S3.Model;
using Qualeto.Connector.AmazonS3.Helpers;
using Qualeto.Connector.AmazonS3.Models;
using Qualeto.Connector.AmazonS3.Properties;
using Qualeto.Connector.AmazonS3.Views;
using Qualeto.Metadata.Ui.Models;
using Qualeto.Metadata.Ui.Views;
using Qualeto.Question.Models;
using Qualeto.Question.Views;
using Qualeto.Types;
using ScannerVision.Client.Ui.Common;
using ScannerVision.Client.Ui.Common.ViewModels;

namespace Qualeto.Connector.AmazonS3.ViewModels
{
    /// <summary>
    /// The settings step: bucket, folder, file name, overwrite and questions.
    /// </summary>
    public class AmazonS3SettingsControlViewModel : ViewModelBase
    {
        private readonly AmazonS3ConnectorSettings _settings;
        private readonly AmazonS3Client _client;
        private string _selectedBucket;
        private string _folder;
        private string _fileName;
        private bool _overwrite;
        private ConnectorQuestion _selectedQuestion;

        public AmazonS3SettingsControlViewModel(Window owner, AmazonS3ConnectorSettings settings, AmazonS3Client amazonS3Client, IEnumerable<string> buckets)
            : base(owner)
        {
            _settings = settings;
            _client = amazonS3Client;
            Buckets = buckets.ToList();
            // If the current credentials can't see the stored bucket, it is dropped. The user must
            // then choose again, because Save refuses an empty bucket.
            _selectedBucket = Buckets.Contains(settings.BucketName) ? settings.BucketName : null;
            _folder = settings.Folder;
            _fileName = settings.FileName;
            _overwrite = settings.OverwriteFileIfItExists;
            // The list is copied while the question objects are shared, so reordering or removing
            // entries does not touch the settings until Save.
            foreach (var question in settings.ConnectorQuestions)
                Questions.Add(question);

            SaveCommand = new RelayCommand(Save);
            LogOutCommand = new RelayCommand(o => LoggedOutEvent?.Invoke(this, EventArgs.Empty));
            // Browsing needs a bucket, so the command stays disabled until one is selected.
            BrowseFolderCommand = new RelayCommand(BrowseFolder, o => SelectedBucket != null);
            FolderExpressionCommand = new RelayCommand(o => Folder = EditExpression(Folder));
            FileNameExpressionCommand = new RelayCommand(o => FileName = EditExpression(FileName));
            AddQuestionCommand = new RelayCommand(AddQuestion);
            EditQuestionCommand = new RelayCommand(EditQuestion, o => SelectedQuestion != null);
            DeleteQuestionCommand = new RelayCommand(DeleteQuestion, o => SelectedQuestion != null);
            // Move up is enabled only below the first item and move down only above the last, so
            // MoveQuestion never steps out of range.
            MoveUpCommand = new RelayCommand(o => MoveQuestion(-1), o => SelectedQuestion != null && Questions.IndexOf(SelectedQuestion) > 0);
            MoveDownCommand = new RelayCommand(o => MoveQuestion(1), o => SelectedQuestion != null && Questions.IndexOf(SelectedQuestion) < Questions.Count - 1);
        }

        public event EventHandler<EventArgs> LoggedOutEvent;

        public event EventHandler<EventArgs> SavedEvent;

        public List<string> Buckets { get; }

        public string SelectedBucket
        {
            get => _selectedBucket;
            set => SetNotifyingProperty(() => SelectedBucket, ref _selectedBucket, value);
        }

        public string Folder
        {
            get => _folder;
            set => SetNotifyingProperty(() => Folder, ref _folder, value);
        }

        public string FileName
        {
            get => _fileName;
            set => SetNotifyingProperty(() => FileName, ref _fileName, value);
        }

        public bool Overwrite
        {
            get => _overwrite;
            set => SetNotifyingProperty(() => Overwrite, ref _overwrite, value);
        }

        public ThreadSafeObservableCollection<ConnectorQuestion> Questions { get; } = new ThreadSafeObservableCollection<ConnectorQuestion>();

        public ConnectorQuestion SelectedQuestion
        {
            get => _selectedQuestion;
            set => SetNotifyingProperty(() => SelectedQuestion, ref _selectedQuestion, value);
        }

        public ICommand SaveCommand { get; }
        public ICommand LogOutCommand { get; }
        public ICommand BrowseFolderCommand { get; }
        public ICommand FolderExpressionCommand { get; }
        public ICommand FileNameExpressionCommand { get; }
        public ICommand AddQuestionCommand { get; }
        public ICommand EditQuestionCommand { get; }
        public ICommand DeleteQuestionCommand { get; }
        public ICommand MoveUpCommand { get; }
        public ICommand MoveDownCommand { get; }

        /// <summary>
        /// The folders right under a folder of the selected bucket (the bucket's root for null).
        /// </summary>
        public async Task<IEnumerable<AmazonS3BucketFolder>> GetFolders(AmazonS3BucketFolder parent)
        {
            // With Delimiter "/", S3 groups the keys under the prefix by their next "/" into
            // CommonPrefixes. For example, prefix "a/" and key "a/b/c.pdf" give "a/b/". A null
            // parent lists from the empty prefix, which is the bucket's root.
            var response = await _client.ListObjectsV2Async(new ListObjectsV2Request
            {
                BucketName = SelectedBucket,
                Prefix = parent?.Url ?? "",
                Delimiter = "/"
            }).ConfigureAwait(false);
            // The prefix "a/b/" is trimmed to "a/b" and split, and "b" is kept as the display
            // name. The full prefix stays as the Url used to list the next level.
            return response.CommonPrefixes.Select(prefix =>
                new AmazonS3BucketFolder(prefix.TrimEnd('/').Split('/').Last(), prefix)).ToList();
        }

        /// <summary>
        /// This is async void, so no exception can reach the command. Every failure, listing errors
        /// included, is caught below and shown as an alert.
        /// </summary>
        private async void BrowseFolder(object obj)
        {
            try
            {
                var folders = new ThreadSafeObservableCollection<AmazonS3BucketFolder>(await GetFolders(null));
                // If there are no top-level folders there is nothing to browse, and no dialog
                // opens.
                if (folders.Count == 0)
                {
                    TelerikWindowManager.Alert(AmazonS3Constants.MessageBoxCaption, Resources.NO_FOLDERS);
                    return;
                }
                // This view model is passed to the dialog's own view model so that deeper levels
                // can be listed when a folder is expanded.
                var dialog = new AmazonS3BucketFolders(Owner, folders, this);
                if (dialog.ShowDialog() == true)
                    Folder = dialog.Folder;
            }
            catch (Exception ex)
            {
                TelerikWindowManager.Alert(AmazonS3Constants.MessageBoxCaption, ex.Message);
            }
        }

        private string EditExpression(string expression)
        {
            // The editor offers one tag per question, sorted with TagComparer. If the editor is
            // cancelled, the old expression is returned unchanged.
            var tags = Questions.Select(q => (IMetadataItem)new MetadataItem(q.TagName, q.DefaultValue, MetadataType.Question, q.Question)).ToList();
            tags.Sort(new Qualeto.Metadata.Ui.Models.TagComparer());
            var editor = new MetadataEditorWindow(tags, expression) { Owner = Owner, Expression = expression };
            return editor.ShowDialog() == true ? editor.Expression : expression;
        }

        /// <summary>
        /// The checks run in order and the first failure is returned; null means the input is
        /// valid. For example, folder "/in", "in\x" and "a//b" each fail, while "in/[Dept]/" passes
        /// if some question has the tag Dept.
        /// </summary>
        private string GetValidationError()
        {
            if (string.IsNullOrEmpty(SelectedBucket)) return Resources.BUCKET_MUST_CHOOSE;
            var folder = Folder ?? "";
            if (folder.StartsWith("/")) return Resources.FOLDER_STARTING_WITH_SLASH;
            if (folder.Contains("\\")) return Resources.FOLDER_HAS_BACK_SLASHES;
            if (folder.Contains("//")) return Resources.FOLDER_HAS_CONSECUTIVE_SLASHES;
            if (!HasValidTags(folder)) return Resources.INVALID_METADATA_IN_FOLDER;
            var fileName = FileName ?? "";
            // The trailing-slash check comes before the general slash check, so that case gets its
            // own message. A file name may contain no "/" at all.
            if (fileName.EndsWith("/")) return Resources.FILE_NAME_END_WITH_SLASHES;
            if (fileName.Contains("/")) return Resources.FILE_NAME_CONTAIN_SLASHES;
            if (!HasValidTags(fileName)) return Resources.INVALID_METADATA_IN_FILENAME;
            return null;
        }

        /// <summary>Every [tag] names a question, and the brackets pair up.</summary>
        private bool HasValidTags(string text)
        {
            // First the counts of '[' and ']' must match. Then the text inside each bracket pair
            // must equal a question tag, ignoring case, so "[dept]" matches the tag "Dept". Text
            // with no brackets passes.
            if (text.Count(c => c == '[') != text.Count(c => c == ']')) return false;
            return Regex.Matches(text, @"\[([^\]]*)\]").Cast<Match>()
                .All(m => Questions.Any(q => string.Equals(q.TagName, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)));
        }

        private void Save(object obj)
        {
            var error = GetValidationError();
            if (error != null)
            {
                TelerikWindowManager.Alert(AmazonS3Constants.MessageBoxCaption, error);
                return;
            }
            _settings.BucketName = SelectedBucket;
            _settings.Folder = Folder;
            _settings.FileName = FileName;
            _settings.OverwriteFileIfItExists = Overwrite;
            // The list is cleared and refilled rather than replaced, which keeps the instance the
            // settings write back to XML.
            _settings.ConnectorQuestions.Clear();
            _settings.ConnectorQuestions.AddRange(Questions);
            SavedEvent?.Invoke(this, EventArgs.Empty);
        }

        private void AddQuestion(object obj)
        {
            var list = Questions.ToList();
            // QuestionSetup edits the copied list. Only when it returns true is Questions rebuilt,
            // with the last item of the list selected as the new question.
            if (new QuestionSetup(Owner, list, null, -1).ShowDialog() != true) return;
            ReloadQuestions(list, list.Last());
        }

        private void EditQuestion(object obj)
        {
            var list = Questions.ToList();
            var selected = SelectedQuestion;
            // The index tells the dialog which entry is being edited. After OK the same object is
            // selected again.
            if (new QuestionSetup(Owner, list, selected, list.IndexOf(selected)).ShowDialog() != true) return;
            ReloadQuestions(list, selected);
        }

        private void DeleteQuestion(object obj)
        {
            // The question is removed only on Yes; No does nothing.
            TelerikWindowManager.Confirm(AmazonS3Constants.MessageBoxCaption, Resources.REMOVE_PROPERTY_CONFIRMATION,
                () => Questions.Remove(SelectedQuestion), () => { }, Owner, Resources.YES_BUTTON, Resources.NO_BUTTON);
        }

        private void MoveQuestion(int step)
        {
            var index = Questions.IndexOf(SelectedQuestion);
            Questions.Move(index, index + step);
        }

        /// <summary>
        /// Questions is get-only and bound to the view, so it is refilled in place rather than
        /// replaced.
        /// </summary>
        private void ReloadQuestions(IEnumerable<ConnectorQuestion> list, ConnectorQuestion selected)
        {
            Questions.Clear();
            foreach (var question in list)
                Questions.Add(question);
            SelectedQuestion = selected;
        }
    }
}
