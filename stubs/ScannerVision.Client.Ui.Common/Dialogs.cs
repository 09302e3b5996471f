// Stand-in for ScannerVision.Client.Ui.Common's dialog helpers, over WPF's MessageBox.
using System;
using System.Text;
using System.Windows;
using ScannerVision.Client.Ui.Common.ViewModels;

namespace ScannerVision.Client.Ui.Common
{
    public static class TelerikWindowManager
    {
        public static void Alert(string caption, string message, Window owner = null)
        {
            if (owner != null)
                MessageBox.Show(owner, message, caption, MessageBoxButton.OK);
            else
                MessageBox.Show(message, caption, MessageBoxButton.OK);
        }

        /// <summary>Blocks until answered, then runs yes or no.</summary>
        public static void Confirm(string caption, string message, Action yes, Action no, Window owner = null,
            string yesText = "Yes", string noText = "No")
        {
            var answer = owner != null
                ? MessageBox.Show(owner, message, caption, MessageBoxButton.YesNo)
                : MessageBox.Show(message, caption, MessageBoxButton.YesNo);
            if (answer == MessageBoxResult.Yes) yes?.Invoke();
            else no?.Invoke();
        }
    }
}

namespace ScannerVision.Client.Ui.Common.Views
{
    public static class WindowExtensions
    {
        /// <summary>Binds a dialog to its view model and centres it on the view model's owner.</summary>
        public static void SetCommonDialogBindingProperties(this Window window, ViewModelBase viewModel)
        {
            window.DataContext = viewModel;
            if (viewModel.Owner != null && !ReferenceEquals(viewModel.Owner, window))
                window.Owner = viewModel.Owner;
        }

        public static string GetExceptionMessagesAndStackTrace(this Exception exception)
        {
            var text = new StringBuilder();
            for (var e = exception; e != null; e = e.InnerException)
                text.AppendLine(e.Message);
            text.AppendLine(exception.StackTrace);
            return text.ToString();
        }
    }
}

namespace ScannerVision.Client.Ui.Common.Views.CustomDialogs
{
    public static class MyBox
    {
        public static void Show(string caption, string message)
        {
            TelerikWindowManager.Alert(caption, message);
        }
    }

    public static class QualetoDialogBoxStrings
    {
        public const string OperationError = "Operation error";
        public const string UnsavedChanges = "Unsaved changes";
        public const string ExitWithoutSaving = "You have unsaved changes.\n\nAre you sure you want to close without saving?";
    }
}
