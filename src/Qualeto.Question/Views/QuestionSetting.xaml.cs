/*
 * Code-behind for the question list dialog: it builds a QuestionSettingViewModel over the caller's
 * collection and closes with true after Save, or with false on cancel.
 */
using System.Collections.Generic;
using System.Windows;
using Qualeto.Question.Models;
using ScannerVision.Client.Ui.Common.Views;

namespace Qualeto.Question.Views
{
    /// <summary>
    /// Interaction logic for QuestionSetting.xaml
    /// </summary>
    public partial class QuestionSetting
    {
        private readonly ViewModels.QuestionSettingViewModel _viewModel;

        public QuestionSetting()
        {
            InitializeComponent();
        }

        public QuestionSetting(Window owner, ICollection<ConnectorQuestion> questionList)
        {
            InitializeComponent();

            _viewModel = new ViewModels.QuestionSettingViewModel(owner, questionList);
            this.SetCommonDialogBindingProperties(_viewModel);
        }

        private void BtnSaveClick(object sender, RoutedEventArgs e)
        {
            // The view model is null when the parameterless constructor was used, so Save is
            // skipped in that case; setting DialogResult closes the dialog.
            _viewModel?.Save();
            DialogResult = true;
        }

        private void BtnCancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
