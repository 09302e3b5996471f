/*
 * Backs the dialog that adds or edits one connector question. All edits go to a private working
 * copy, seeded with defaults for a new question or copied from the original. The picklist is
 * edited separately in PicklistItems. Nothing reaches the caller's list until
 * IsQuestionSettingsValid passes validation. Then it appends the copy for a new question, or
 * copies it back onto the original for an edit. Each property setter goes through Change, which
 * sets Modified and raises the change notice, and only a successful save clears Modified.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Qualeto.Question.Helpers;
using Qualeto.Question.Interfaces;
using Qualeto.Question.Models;
using Qualeto.Question.Properties;
using ScannerVision.Client.Ui.Common;
using ScannerVision.Client.Ui.Common.ViewModels;
using Telerik.Windows.Data;

namespace Qualeto.Question.ViewModels
{
    /// <summary>
    /// Adds or edits one connector question of the caller's list.
    /// </summary>
    public class QuestionSetupViewModel : ViewModelBase
    {
        private readonly ICollection<ConnectorQuestion> _questionList;
        private readonly ConnectorQuestion _original;
        /// <summary>
        /// Position of the edited question in _questionList. Together with the original's
        /// reference, it keeps that question out of the duplicate checks.
        /// </summary>
        private readonly int _questionIndex;
        /// <summary>
        /// Working copy bound to the form. In an edit it stays a separate object from the caller's
        /// question until saved.
        /// </summary>
        private readonly ConnectorQuestion _question = new ConnectorQuestion();
        private string _newItem;
        private StringPicklistItem _selectedItem;

        public QuestionSetupViewModel(Window owner, ICollection<ConnectorQuestion> questionList, ConnectorQuestion question, int questionIndex)
            : base(owner)
        {
            _questionList = questionList;
            _original = question;
            _questionIndex = questionIndex;
            if (question == null)
            {
                ConnectorQuestionDefaults.SetDefaults(_question);
            }
            else
            {
                // Is given the caller's object, not the working copy, and the copy takes whatever
                // values it holds afterwards.
                ConnectorQuestionDefaults.SetMissingValuesToDefaults(question);
                CopyQuestion(question, _question);
            }
            // Only StringPicklistItem entries are carried into the editable list. Because a save
            // replaces the whole picklist with PicklistItems, items of other PicklistItem types
            // are dropped then.
            PicklistItems = new ObservableCollection<StringPicklistItem>(_question.Picklist.OfType<StringPicklistItem>());
            AddItemCommand = new ActionCommand(AddItem, o => !string.IsNullOrWhiteSpace(NewItem));
            RemoveItemCommand = new ActionCommand(RemoveItem, o => SelectedItem != null);
        }

        public IQuestion Question => _question;

        public bool Modified { get; private set; }

        public string TagName
        {
            get => _question.TagName;
            set => Change(() => _question.TagName = value, nameof(TagName));
        }

        public string QuestionText
        {
            get => _question.Question;
            set => Change(() => _question.Question = value, nameof(QuestionText));
        }

        public string Tooltip
        {
            get => _question.Tooltip;
            set => Change(() => _question.Tooltip = value, nameof(Tooltip));
        }

        public string DefaultValue
        {
            get => _question.DefaultValue;
            set => Change(() => _question.DefaultValue = value, nameof(DefaultValue));
        }

        public string Regex
        {
            get => _question.Regex;
            set => Change(() => _question.Regex = value, nameof(Regex));
        }

        public string Sample
        {
            get => _question.Sample;
            set => Change(() => _question.Sample = value, nameof(Sample));
        }

        /// <summary>
        /// Distinct drops repeats when two enum names share one number.
        /// </summary>
        public IEnumerable<QuestionType> QuestionTypes => Enum.GetValues(typeof(QuestionType)).Cast<QuestionType>().Distinct();

        public QuestionType? SelectedQuestionType
        {
            get => _question.QuestionType;
            set => Change(() => _question.QuestionType = value, nameof(SelectedQuestionType));
        }

        public int? MinimumSize
        {
            get => _question.MinimumSize;
            set => Change(() => _question.MinimumSize = value, nameof(MinimumSize));
        }

        public int? MaximumSize
        {
            get => _question.MaximumSize;
            set => Change(() => _question.MaximumSize = value, nameof(MaximumSize));
        }

        public bool IsRequired
        {
            // A null IsRequired shows as false, and setting it always stores a non-null value.
            get => _question.IsRequired ?? false;
            set => Change(() => _question.IsRequired = value, nameof(IsRequired));
        }

        public ObservableCollection<StringPicklistItem> PicklistItems { get; }

        public string NewItem
        {
            get => _newItem;
            set => SetNotifyingProperty(() => NewItem, ref _newItem, value);
        }

        public StringPicklistItem SelectedItem
        {
            get => _selectedItem;
            set => SetNotifyingProperty(() => SelectedItem, ref _selectedItem, value);
        }

        public ICommand AddItemCommand { get; }

        public ICommand RemoveItemCommand { get; }

        public string WindowCaption => Resources.CONNECTOR_QUESTION;
        public string TagNameCaption => Resources.TAG_NAME_CAPTION;
        public string QuestionCaption => Resources.QUESTION_CAPTION;
        public string TooltipCaption => Resources.TOOLTIP_CAPTION;
        public string DefaultValueCaption => Resources.DEFAULT_VALUE_CAPTION;
        public string RegularExpressionCaption => Resources.REGULAR_EXPRESSION_CAPTION;
        public string SampleCaption => Resources.SAMPLE_CAPTION;
        public string QuestionTypeCaption => Resources.QUESTION_TYPE;
        public string MinimumSizeCaption => Resources.MINIMUM_SIZE;
        public string MaximumSizeCaption => Resources.MAXIMUM_SIZE;
        public string RequiredCaption => Resources.REQUIRED_CAPTION;
        public string PicklistCaption => Resources.PICKLIST_CAPTION;
        public string PicklistItemsCaption => Resources.PICKLIST_ITEMS;
        public string AddItemCaption => Resources.ADD_ITEM;
        public string RemoveItemCaption => Resources.REMOVE_ITEM;
        public string SaveButtonCaption => Resources.SAVE_BUTTON;
        public string CancelButtonCaption => Resources.CANCEL_BUTTON;

        /// <summary>
        /// Checks the question; when it is valid, writes it into the caller's list (appended for a new one).
        /// </summary>
        public bool IsQuestionSettingsValid()
        {
            var message = GetValidationError();
            if (message != null)
            {
                TelerikWindowManager.Alert(Resources.CONNECTOR_QUESTION, message, Owner);
                return false;
            }

            // The picklist reaches the working copy only here, so PicklistItems edits count only
            // on a valid save.
            _question.Picklist = PicklistItems.Cast<PicklistItem>().ToList();
            if (_original == null)
            {
                // The working copy object itself joins the list, so it becomes a list member
                // without a further copy.
                _questionList.Add(_question);
            }
            else
            {
                // An edit copies field by field onto the original, so the caller's object keeps
                // its place and identity in the list.
                CopyQuestion(_question, _original);
            }
            Modified = false;
            return true;
        }

        /// <summary>
        /// Uses the first sort descriptor only and does nothing when there is none. The list is
        /// cleared and refilled in place so bound views see the new order. Sorting counts as a
        /// modification.
        /// </summary>
        public void SortPicklistItems(SortDescriptorCollection sortDescriptors)
        {
            var descriptor = sortDescriptors.FirstOrDefault();
            if (descriptor == null) return;
            IComparer<IPicklistStringItem> comparer = descriptor.SortDirection == ListSortDirection.Ascending
                ? new CompareAscending()
                : new CompareDescending();
            var sorted = PicklistItems.OrderBy(i => i, comparer).ToList();
            PicklistItems.Clear();
            foreach (var item in sorted)
                PicklistItems.Add(item);
            Modified = true;
        }

        private string GetValidationError()
        {
            if (string.IsNullOrWhiteSpace(_question.TagName))
                return Resources.EMPTY_TAGNAME_ALERT;
            if (string.IsNullOrWhiteSpace(_question.Question))
                return Resources.EMPTY_QUESTION_ALERT;
            // Leaves out the edited question both by position and by reference. For a new question
            // _original is null, so only the index rule applies.
            var others = _questionList.Where((q, i) => i != _questionIndex && !ReferenceEquals(q, _original)).ToList();
            // An empty tag name on any other question blocks saving this one too.
            if (others.Any(q => string.IsNullOrWhiteSpace(q.TagName)))
                return Resources.FOUND_EMPTY_TAGNAME;
            // Tag names are compared ignoring case, so "Invoice" and "INVOICE" clash.
            if (others.Any(q => string.Equals(q.TagName, _question.TagName, StringComparison.OrdinalIgnoreCase)))
                return string.Format(Resources.DUPLICATED_TAGNAME, _question.TagName);
            // Only List, EditList and BrowseList need at least one picklist item. Other types may
            // keep items and may have none.
            var isList = _question.QuestionType == QuestionType.List || _question.QuestionType == QuestionType.EditList ||
                         _question.QuestionType == QuestionType.BrowseList;
            if (isList && PicklistItems.Count == 0)
                return Resources.EMPTY_PICKLIST_ALERT;
            return null;
        }

        /// <summary>
        /// Runs only when NewItem has non-whitespace text, as the command's CanExecute checks. The
        /// text is stored untrimmed, and the same text may be added twice.
        /// </summary>
        private void AddItem(object obj)
        {
            PicklistItems.Add(new StringPicklistItem { Value = NewItem, DisplayName = NewItem });
            NewItem = null;
            Modified = true;
        }

        /// <summary>
        /// Runs only with a selection (RemoveItemCommand's CanExecute), and it clears the selection
        /// afterwards.
        /// </summary>
        private void RemoveItem(object obj)
        {
            PicklistItems.Remove(SelectedItem);
            SelectedItem = null;
            Modified = true;
        }

        /// <summary>
        /// Sets Modified even when the new value equals the old one.
        /// </summary>
        private void Change(Action set, string propertyName)
        {
            set();
            Modified = true;
            OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Copies every question field. The picklist gets a new list holding the same item objects,
        /// so the two questions never share one list object. A null picklist becomes an empty one.
        /// </summary>
        private static void CopyQuestion(IQuestion from, IQuestion to)
        {
            to.TagName = from.TagName;
            to.Question = from.Question;
            to.Tooltip = from.Tooltip;
            to.DefaultValue = from.DefaultValue;
            to.Regex = from.Regex;
            to.Sample = from.Sample;
            to.QuestionType = from.QuestionType;
            to.MinimumSize = from.MinimumSize;
            to.MaximumSize = from.MaximumSize;
            to.IsRequired = from.IsRequired;
            to.Picklist = new List<PicklistItem>(from.Picklist ?? new List<PicklistItem>());
        }
    }
}
