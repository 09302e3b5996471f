/*
 * Code-behind for the dialog that adds or edits one connector question, with
 * QuestionSetupViewModel holding the state. Save closes the dialog with true only when the view
 * model reports the settings valid. Cancel first asks for confirmation when the view model reports
 * changes. Grid events are passed on: a right-click on cell text selects its row, and a sort hands
 * the grid's sort descriptors to the view model for its picklist items.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Qualeto.Question.Helpers;
using Qualeto.Question.Interfaces;
using Qualeto.Question.Models;
using Qualeto.Question.Properties;
using ScannerVision.Client.Ui.Common.Views;
using ScannerVision.Client.Ui.Common.Views.CustomDialogs;
using NLog;

namespace Qualeto.Question.Views
{
    /// <summary>
    /// Setup connector items.
    /// </summary>
    public partial class QuestionSetup
    {
        #region Loger

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        #endregion Loger

        #region Fields

        /// <summary>
        /// View model.
        /// </summary>
        private readonly ViewModels.QuestionSetupViewModel _viewModel;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Parameterized constructor.
        /// </summary>
        /// <param name="owner">The parent window.</param>
        /// <param name="questionList">The list of questions</param>
        /// <param name="question">To be edited question.</param>
        /// <param name="questionIndex">Question index.</param>
        public QuestionSetup(Window owner, ICollection<ConnectorQuestion> questionList, ConnectorQuestion question, int questionIndex)
        {
            InitializeComponent();

            _viewModel = new ViewModels.QuestionSetupViewModel(owner, questionList, question, questionIndex);
            this.SetCommonDialogBindingProperties(_viewModel);
        }

        /// <summary>
        /// Null and -1 mean there is no existing question to edit, as when a new one is added.
        /// </summary>
        public QuestionSetup(Window owner, ICollection<ConnectorQuestion> questionList)
            : this(owner, questionList, null, -1)
        {
        }

        #endregion Constructors

        #region Public Properties

        public IQuestion Question => _viewModel.Question;

        public bool Modified => _viewModel.Modified;
        #endregion Properties
        #region Commands

        private void BtnSaveClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // An invalid result leaves the dialog open; any exception is logged and shown with
                // its messages and stack trace, and the dialog stays open.
                if (_viewModel.IsQuestionSettingsValid())
                    DialogResult = true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex.GetExceptionMessagesAndStackTrace());
                MyBox.Show(QualetoDialogBoxStrings.OperationError, ex.GetExceptionMessagesAndStackTrace());
            }
        }

        private void BtnCancelClick(object sender, RoutedEventArgs e)
        {
            if (_viewModel.Modified)
            {
                var cancelSettings = false;
                // The flag is read after DialogBox returns, so the dialog closes only if the yes
                // callback ran; this box has no owner window and uses fixed Yes and No captions.
                _viewModel.DialogBox(QualetoDialogBoxStrings.UnsavedChanges, QualetoDialogBoxStrings.ExitWithoutSaving, () =>
                {
                    cancelSettings = true;
                }, () =>
                {

                }, null, "Yes", "No");

                if (!cancelSettings)
                    return;
            }
            DialogResult = false;
        }

        private void RadGridViewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            var element = e.OriginalSource as FrameworkElement;
            // Only clicks landing on a TextBlock select anything; the row is found by walking up
            // from that element.
            if (element is TextBlock)
            {
                var row = element.ParentOfType<GridViewRow>();
                if (row != null)
                    row.IsSelected = true;
            }
        }

        private void RadGridView_Sorted(object sender, GridViewSortedEventArgs e)
        {
            // Sorting passes the grid's current sort descriptors so the view model can reorder its
            // picklist items.
            _viewModel.SortPicklistItems(((RadGridView)e.OriginalSource).SortDescriptors);
        }

        #endregion Commands
    }
}
