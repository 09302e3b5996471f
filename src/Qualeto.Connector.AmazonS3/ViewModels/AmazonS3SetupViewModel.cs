/*
 * Drives the setup window by swapping Content between the connection control and the settings
 * control. A successful login builds a settings control around the client and bucket names it
 * reports. Save and Cancel there are forwarded as this view model's events, while Disconnect calls
 * ShowLogin again to build a fresh connection control. Only the current login control's view model
 * is tracked and disposed.
 */
using System;
using System.Windows;
using Qualeto.Connector.AmazonS3.Models;
using Qualeto.Connector.AmazonS3.Properties;
using Qualeto.Connector.AmazonS3.UserControls;
using ScannerVision.Client.Ui.Common.ViewModels;

namespace Qualeto.Connector.AmazonS3.ViewModels
{
    /// <summary>
    /// The setup window's flow: the connection step, then the settings step until Save, Cancel or Disconnect.
    /// </summary>
    public class AmazonS3SetupViewModel : ViewModelBase
    {
        private readonly IConnectionServices _connectionServices;
        private readonly AmazonS3ConnectorSettings _settings;
        private FrameworkElement _content;
        private AmazonS3LoginControl _loginControl;

        public AmazonS3SetupViewModel(Window owner, IConnectionServices connectionServices, AmazonS3ConnectorSettings settings)
            : base(owner)
        {
            _connectionServices = connectionServices;
            _settings = settings;
            ShowLogin();
        }

        public event EventHandler<EventArgs> SavedEvent;

        public event EventHandler<EventArgs> CancelledEvent;

        public string WindowCaption => Resources.MAIN_WINDOW_CAPTION;

        public FrameworkElement Content
        {
            get => _content;
            private set => SetNotifyingProperty(() => Content, ref _content, value);
        }

        private void ShowLogin()
        {
            // The previous login view model is disposed before it is replaced, for example when
            // the user disconnects from the settings step.
            _loginControl?.ViewModel.Dispose();
            _loginControl = new AmazonS3LoginControl(Owner, _connectionServices, _settings);
            _loginControl.ViewModel.LoggedInEvent += (o, e) =>
            {
                // The settings control is not kept in a field; it lives only as Content until it
                // is replaced.
                var settingsControl = new AmazonS3SettingsControl(Owner, _settings, e.AmazonS3Client, e.Buckets);
                settingsControl.SavedEvent += (s, a) => SavedEvent?.Invoke(this, EventArgs.Empty);
                settingsControl.CancelledEvent += (s, a) => CancelledEvent?.Invoke(this, EventArgs.Empty);
                settingsControl.LoggedOutEvent += (s, a) => ShowLogin();
                Content = settingsControl;
            };
            // Cancel on the connection step ends the setup in the same way as Cancel on the
            // settings step.
            _loginControl.ViewModel.CancelledEvent += (o, e) => CancelledEvent?.Invoke(this, EventArgs.Empty);
            Content = _loginControl;
        }

        protected override void OnDispose()
        {
            _loginControl?.ViewModel.Dispose();
        }
    }
}
