/*
 * Drives the setup window in two steps. In the connection step the user picks an id from
 * Connections. Connect copies that connection's name and URLs into the shared settings object,
 * then builds an access method and loads the libraries on a worker thread. It then sets Content to
 * a settings view whose view model works on the same settings object. Saving there is raised again
 * as SavedEvent, and logging out sets Content back to null, which returns to the connection step.
 * IsEnabled and IsBusyContent keep the window busy while Connect runs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Qualeto.Connector.SharePoint.Helpers;
using Qualeto.Connector.SharePoint.Properties;
using Qualeto.Connector.SharePoint.Views;
using ScannerVision.Client.Ui.Common;
using ScannerVision.Client.Ui.Common.ViewModels;

namespace Qualeto.Connector.SharePoint.ViewModels
{
    /// <summary>
    /// The setup window's flow: connect with the selected connection and load the libraries,
    /// then show the settings until Save or Log out.
    /// </summary>
    public class SharePointSetupViewModel : ViewModelBase
    {
        private readonly IConnectionServices _connectionServices;
        private readonly SharePointSettings _settings;
        private string _connectionId;
        private string _isBusyContent;
        private bool _isEnabled = true;
        private FrameworkElement _content;

        public SharePointSetupViewModel(Window owner, IConnectionServices connectionServices, SharePointSettings settings)
            : base(owner)
        {
            _connectionServices = connectionServices;
            _settings = settings;
            Connections = connectionServices.GetConnections();
            _connectionId = settings.ConnectionId;
            // Connect can only run when no connect is in progress (IsEnabled) and an id is chosen.
            ConnectCommand = new RelayCommand(Connect, o => IsEnabled && !string.IsNullOrEmpty(ConnectionId));
        }

        public event EventHandler<EventArgs> SavedEvent;

        public IReadOnlyDictionary<string, string> Connections { get; }

        public ICommand ConnectCommand { get; }

        public string WindowCaption => Resources.MAIN_WINDOW_CAPTION;
        public string ConnectionCaption => Resources.CONNECTION_CAPTION;
        public string ConnectButtonCaption => Resources.CONNECT_BUTTON;
        public string CancelButtonCaption => Resources.CANCEL_BUTTON;

        public string ConnectionId
        {
            get => _connectionId;
            set => SetNotifyingProperty(() => ConnectionId, ref _connectionId, value);
        }

        public string IsBusyContent
        {
            get => _isBusyContent;
            set => SetNotifyingProperty(() => IsBusyContent, ref _isBusyContent, value);
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set => SetNotifyingProperty(() => IsEnabled, ref _isEnabled, value);
        }

        /// <summary>
        /// Derived from Content, so it is true exactly while the settings view is shown.
        /// </summary>
        public bool IsConnected => Content != null;

        /// <summary>The settings view once connected; null in the connection step.</summary>
        public FrameworkElement Content
        {
            get => _content;
            private set
            {
                SetNotifyingProperty(() => Content, ref _content, value);
                // IsConnected has no setter of its own, so its change is announced here after each
                // Content change, including the reset to null on log out.
                OnPropertyChanged(nameof(IsConnected));
            }
        }

        /// <summary>
        /// An async void command handler: each exception of the body, including one from the worker
        /// thread rethrown by await, is caught below, and finally always re-enables the window.
        /// </summary>
        private async void Connect(object obj)
        {
            IsEnabled = false;
            IsBusyContent = Resources.LOADING_LIBRARIES;
            try
            {
                // The settings are written before the connection is tried, so a failed connect
                // still leaves the new id, name and URLs in _settings.
                _settings.ConnectionId = ConnectionId;
                // Throws KeyNotFoundException when ConnectionId is not a key of Connections, for
                // example an id kept in the settings that GetConnections no longer returns; the
                // catch shows it as an alert.
                _settings.Connection = Connections[ConnectionId];
                _settings.DesignTimeUrl = _connectionServices.GetString(ConnectionId, SharePointConnections.DesignTimeUrlId);
                _settings.RunTimeUrl = _connectionServices.GetString(ConnectionId, SharePointConnections.RunTimeUrlId);

                // Filled on the worker thread and read only after the await, once that task has
                // finished.
                var libraries = new List<SharePointLibrary>();
                var accessMethod = await Task.Run(() =>
                {
                    var method = AccessMethodManager.CreateAccessMethod(_settings, _settings.DesignTimeUrl, _connectionServices);
                    method.LoadLibraries(libraries);
                    return method;
                });

                var settingsViewModel = new SharePointSettingsViewModel(Owner, _settings, accessMethod, libraries);
                // Raised with this view model as sender, not the settings view model.
                settingsViewModel.SavedEvent += (o, e) => SavedEvent?.Invoke(this, EventArgs.Empty);
                settingsViewModel.LoggedOutEvent += (o, e) => Content = null;
                Content = new SharePointSettingsView { DataContext = settingsViewModel };
            }
            catch (Exception ex)
            {
                TelerikWindowManager.Alert(Resources.MAIN_WINDOW_CAPTION, CommonFunctions.GetRecursiveInternalExceptionMessage(ex));
            }
            finally
            {
                IsBusyContent = "";
                IsEnabled = true;
            }
        }
    }
}
