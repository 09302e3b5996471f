/*
 * Backs the dialog that lists a connector's questions and lets the user add, configure, delete and
 * reorder them. The caller's collection is copied into two parallel observable lists: one holds
 * the questions themselves and the other holds one grid row per question. Every editing command
 * writes its result back to the caller's collection and rebuilds both lists through LoadQuestions.
 * Add and configure pass a copy to the QuestionSetup dialog and copy it back only when that dialog
 * returns true. Two comparers at the end order picklist items by value, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Qualeto.Question.Helpers;
using Qualeto.Question.Interfaces;
using Qualeto.Question.Models;
using Qualeto.Question.Properties;
using Qualeto.Question.Views;
using ScannerVision.Client.Ui.Common.ViewModels;

namespace Qualeto.Question.ViewModels
{
    public class QuestionSettingViewModel : ViewModelBase
    {
        /// <summary>
        /// The caller's collection; commands change it in place as they run, so edits reach the
        /// caller before Save is called.
        /// </summary>
        private readonly ICollection<ConnectorQuestion> _questionFields;
        /// <summary>
        /// Grid rows built from _questions in the same order; the move commands use one index for
        /// both lists, so the two must stay aligned.
        /// </summary>
        private readonly ObservableCollection<ConnectorQuestionGridItem> _questionGridItems = new ObservableCollection<ConnectorQuestionGridItem>();
        private readonly ObservableCollection<ConnectorQuestion> _questions = new ObservableCollection<ConnectorQuestion>();

        /// <summary>
        /// Leaves the commands and _questionFields unset and loads nothing.
        /// </summary>
        public QuestionSettingViewModel()
            : base((Window)null)
        {
        }

        /// <summary>
        /// Generic constructor.
        /// </summary>
        /// <param name="owner">The owner window.</param>
        /// <param name="questionFields">The original list of questions.</param>
        public QuestionSettingViewModel(Window owner, ICollection<ConnectorQuestion> questionFields)
            : base(owner)
        {
            _questionFields = questionFields;
            _addQuestionCommand = new ActionCommand(AddQuestion);
            // Configure and delete are enabled only while a row is selected; the move commands
            // also check the row's position.
            _configureQuestionCommand = new ActionCommand(ConfigureQuestion, o => SelectedQuestion != null);
            _deleteQuestionCommand = new ActionCommand(DeleteQuestion, o => SelectedQuestion != null);
            _moveQuestionDownCommand = new ActionCommand(MoveQuestionDown, o => CanMoveQuestionDown());
            _moveQuestionUpCommand = new ActionCommand(MoveQuestionUp, o => CanMoveQuestionUp());
            LoadQuestions();
        }

        private void DeleteQuestion(object obj)
        {
            var confirmDeletion = false;
            // The flag is read right after DialogBox returns, so only the yes callback run during
            // that call lets the deletion go ahead.
            DialogBox(Resources.DELETE_SELECTED_QUESTION, Resources.DELETE_QUESTION, () =>
            {
                confirmDeletion = true;
            }, () =>
            {
            }, Owner, Resources.YES_BUTTON, Resources.NO_BUTTON);
            if (!confirmDeletion)
                return;
            // Removes from the caller's collection rather than the local lists; the selection is
            // cleared before LoadQuestions replaces every grid row with new objects.
            _questionFields.Remove(SelectedQuestion.Instance);
            SelectedQuestion = null;
            LoadQuestions();
        }

        private void ConfigureQuestion(object obj)
        {
            var selected = SelectedQuestion.Instance;
            // The dialog edits this copy; the local lists stay untouched unless it returns true.
            var ql = _questions.ToList();
            var ret = new QuestionSetup(Owner, ql, selected, _questionGridItems.IndexOf(SelectedQuestion)).ShowDialog();
            if (ret != true)
                return;
            _questionFields.Clear();
            foreach (var q in ql)
                _questionFields.Add(q);
            try
            {
                LoadQuestions();
            }
            finally
            {
                // Grid rows are rebuilt as new objects, so the selection is found again by the
                // underlying question instance; this runs even if loading throws, and gives null
                // if the instance is gone.
                SelectedQuestion = _questionGridItems.SingleOrDefault(q => q.Instance == selected);
            }
        }

        private void AddQuestion(object obj)
        {
            var ql = _questions.ToList();
            // A null question with index -1 asks the dialog for a new entry.
            var ret = new QuestionSetup(Owner, ql, null, -1).ShowDialog();
            if (ret != true)
                return;
            _questionFields.Clear();
            foreach (var q in ql)
                _questionFields.Add(q);
            LoadQuestions();
        }

        private void MoveQuestionUp(object obj)
        {
            // Example: with the row at index 2 selected, both lists move it to index 1 and the new
            // order is written to the caller's collection; CanMoveQuestionUp keeps index 0 from
            // reaching here.
            var questionIndex = _questionGridItems.IndexOf(SelectedQuestion);
            _questionGridItems.Move(questionIndex, questionIndex - 1);
            _questions.Move(questionIndex, questionIndex - 1);
            ReorderQuestions();
        }

        private void MoveQuestionDown(object obj)
        {
            var questionIndex = _questionGridItems.IndexOf(SelectedQuestion);
            _questionGridItems.Move(questionIndex, questionIndex + 1);
            _questions.Move(questionIndex, questionIndex + 1);
            ReorderQuestions();
        }

        /// <summary>
        /// Copies the current order of _questions into the caller's collection, replacing its
        /// contents.
        /// </summary>
        private void ReorderQuestions()
        {
            _questionFields.Clear();
            foreach (var q in _questions)
                _questionFields.Add(q);
        }

        private bool CanMoveQuestionDown()
        {
            // The last row cannot move down; with nothing selected, both move commands stay
            // disabled.
            if (SelectedQuestion != null)
                return _questionGridItems.IndexOf(SelectedQuestion) != _questionGridItems.Count - 1;
            return false;
        }

        private bool CanMoveQuestionUp()
        {
            if (SelectedQuestion != null)
                return _questionGridItems.IndexOf(SelectedQuestion) != 0;
            return false;
        }

        /// <summary>
        /// Writes the local order back to the caller's collection, the same copy ReorderQuestions
        /// makes.
        /// </summary>
        public void Save()
        {
            _questionFields.Clear();
            foreach (var q in _questions)
                _questionFields.Add(q);
        }

        /// <summary>
        /// Rebuilds both local lists from the caller's collection in its order, keeping grid rows
        /// aligned with questions; a null collection leaves both empty.
        /// </summary>
        public void LoadQuestions()
        {
            _questionGridItems.Clear();
            _questions.Clear();
            if (_questionFields == null)
                return;
            foreach (var q in _questionFields)
            {
                _questions.Add(q);
                _questionGridItems.Add(q.AsQuestionGridItem());
            }
        }

        private ConnectorQuestionGridItem _selectedQuestion;

        public ConnectorQuestionGridItem SelectedQuestion
        {
            get { return _selectedQuestion; }
            set { SetNotifyingProperty(() => SelectedQuestion, ref _selectedQuestion, value); }
        }

        public ObservableCollection<ConnectorQuestionGridItem> QuestionGridItemList
        {
            get { return _questionGridItems; }
        }

        public ObservableCollection<ConnectorQuestion> QuestionList
        {
            get { return _questions; }
        }

        private readonly ICommand _addQuestionCommand;

        public ICommand AddQuestionCommand
        {
            get { return _addQuestionCommand; }
        }

        private readonly ICommand _configureQuestionCommand;

        public ICommand ConfigureQuestionCommand
        {
            get { return _configureQuestionCommand; }
        }

        private readonly ICommand _deleteQuestionCommand;

        public ICommand DeleteQuestionCommand
        {
            get { return _deleteQuestionCommand; }
        }

        private readonly ICommand _moveQuestionDownCommand;

        public ICommand MoveQuestionDownCommand
        {
            get { return _moveQuestionDownCommand; }
        }

        private readonly ICommand _moveQuestionUpCommand;

        public ICommand MoveQuestionUpCommand
        {
            get { return _moveQuestionUpCommand; }
        }

        public string QuestionSettingsTitle
        {
            get { return Resources.QUESTION_SETTINGS_TITLE; }
        }

        public string SaveButtonCaption
        {
            get { return Resources.SAVE_BUTTON; }
        }

        public string CancelButtonCaption
        {
            get { return Resources.CANCEL_BUTTON; }
        }

        public string TagNameCaption
        {
            get { return Resources.TAG_NAME_CAPTION; }
        }

        public string QuestionCaption
        {
            get { return Resources.QUESTION_CAPTION; }
        }

        public string DefaultValueCaption
        {
            get { return Resources.DEFAULT_VALUE_CAPTION; }
        }

        public string RegularExpressionCaption
        {
            get { return Resources.REGULAR_EXPRESSION_CAPTION; }
        }

        public string SampleCaption
        {
            get { return Resources.SAMPLE_CAPTION; }
        }

        public string AddQuestionCaption
        {
            get { return Resources.ADD_QUESTION; }
        }

        public string ConfigureQuestionCaption
        {
            get { return Resources.CONFIGURE_QUESTION; }
        }

        public string DeleteQuestionCaption
        {
            get { return Resources.DELETE_QUESTION; }
        }

        public string MoveDownCaption
        {
            get { return Resources.MOVE_DOWN; }
        }

        public string MoveUpCaption
        {
            get { return Resources.MOVE_UP; }
        }
    }

    /// <summary>
    /// Orders picklist items by Value with an ordinal, case-insensitive comparison, so "apple"
    /// sorts before "Banana".
    /// </summary>
    internal sealed class CompareAscending : IComparer<IPicklistStringItem>
    {
        public int Compare(IPicklistStringItem x, IPicklistStringItem y)
        {
            return string.Compare(x.Value, y.Value, StringComparison.OrdinalIgnoreCase);
        }
    }

    internal sealed class CompareDescending : IComparer<IPicklistStringItem>
    {
        public int Compare(IPicklistStringItem x, IPicklistStringItem y)
        {
            // Swapping the arguments reverses the ascending order.
            return string.Compare(y.Value, x.Value, StringComparison.OrdinalIgnoreCase);
        }
    }
}
