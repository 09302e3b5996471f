/*
 * Code-behind of the setup window. It builds the SetupViewModel with a new GoogleDrive over the
 * given services and settings, hands it the same settings object, and passes actions that close
 * the dialog with true or false.
 */
using System.Windows;
using Qualeto.Connector.GoogleDrive.Model;
using Qualeto.Connector.GoogleDrive.ViewModel;

namespace Qualeto.Connector.GoogleDrive.View
{
    /// <summary>
    /// The setup window over SetupViewModel: Save closes it with true, Cancel with false.
    /// </summary>
    public partial class SetupView
    {
        private readonly SetupViewModel _viewModel;

        public SetupView(IConnectionServices connectionServices, GoogleDriveConnectorSettings settings)
        {
            InitializeComponent();
            _viewModel = new SetupViewModel(this, new GoogleDrive(connectionServices, settings), connectionServices,
                () => DialogResult = true, () => DialogResult = false) { Settings = settings };
            DataContext = _viewModel;
            Closed += (o, e) =>
            {
                // The GoogleDrive was created by this window, so it is disposed here together with
                // the view model when the window closes.
                _viewModel.GoogleDrive.Dispose();
                _viewModel.Dispose();
            };
        }

        private void WindowLoaded(object sender, RoutedEventArgs e) => _viewModel.Loaded();
    }
}
