/*
 * Drives a login form for an Amazon S3 connection. The user picks a stored connection by id, and
 * the login command reads that connection's access key, secret key and regional endpoint from the
 * connection services, authenticates, and raises LoggedInEvent with the client and bucket names.
 * Busy, enabled and cursor state are set for the attempt and restored in finally blocks, and
 * failures other than cancellation are shown in an alert. A wait handle stays unsignaled while
 * authentication runs, so disposal can cancel the shared token and wait for the attempt to end
 * before releasing the handle and the token source.
 */
using Amazon.S3;
using Qualeto.Connector.AmazonS3.AmazonS3Api;
using Qualeto.Connector.AmazonS3.Helpers;
using Qualeto.Connector.AmazonS3.Models;
using Qualeto.Connector.AmazonS3.Properties;
using ScannerVision.Client.Ui.Common;
using ScannerVision.Client.Ui.Common.ViewModels;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Qualeto.Connector.AmazonS3.ViewModels
{
    public class AmazonS3LoginControlViewModel : ViewModelBase
    {
        private readonly IConnectionServices _connectionServices;

        private readonly AmazonS3ConnectorSettings _settings;

        public string CancelButtonCaption => Resources.CANCEL;

        public string ConnectButtonCaption => Resources.CONNECT;

        public string ConnectionTypeCaption => Resources.CONNECTION_TYPE_CAPTION;

        public string NameCaption => Resources.NAME;

        public string ConnectionCaption => Resources.CONNECTION;

        public event EventHandler<LoggedInEventArgs> LoggedInEvent;

        public event EventHandler<EventArgs> CancelledEvent;

        public ICommand LoginCommand { get; }

        public ICommand CancelCommand { get; }

        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Starts signaled, so a dispose with no connect in progress does not block; it is
        /// unsignaled only around the authentication call.
        /// </summary>
        private EventWaitHandle _waitForConnect;

        private bool _isBusy;

        private bool _isEnabled = true;


        public bool IsEnabled
        {
            get => _isEnabled;
            set => SetNotifyingProperty(() => IsEnabled, ref _isEnabled, value);
        }

        public AmazonS3LoginControlViewModel()
            : base(null)
        {
        }

        public AmazonS3LoginControlViewModel(Window owner,
            IConnectionServices connectionServices,
            AmazonS3ConnectorSettings settings,
            bool isConnector)
        : base(owner)
        {
            // Created before the commands, because ConnectAsync and OnDispose both rely on the
            // handle and the token source.
            _waitForConnect = new AutoResetEvent(true);
            _cancellationTokenSource = new CancellationTokenSource();
            _connectionServices = connectionServices;
            _settings = settings;
            IsBusy = false;
            IsConnector = isConnector;

            // Every login attempt shares one token, and the command can run only when a connection
            // id is chosen and no attempt is in progress.
            LoginCommand = new RelayCommand(o => ConnectAsync(_cancellationTokenSource.Token),
                o => !string.IsNullOrWhiteSpace(ConnectionId) && !IsBusy);
            CancelCommand = new RelayCommand(o => DoCancel());
            // The form counts as an existing connector when the settings already hold an access
            // key.
            IsNotNewConnector = !string.IsNullOrWhiteSpace(_settings.AccessKey);
        }

        private async void ConnectAsync(CancellationToken cancellationToken)
        {
            try
            {
                IsBusyContent = Resources.CONNECTING_SERVER;
                IsBusy = true;
                IsEnabled = false;

                // Both values start null, so they only carry data to OnLoggedInEvent after a
                // successful authentication.
                var (amazonS3Client, buckets) = default((AmazonS3Client, IEnumerable<string>));

                try
                {
                    // With no connection name there is nothing to authenticate against; the return
                    // still runs the outer finally, so the busy state is cleared and LoggedInEvent
                    // is not raised.
                    if (!string.IsNullOrWhiteSpace(Connection))
                    {
                        Mouse.OverrideCursor = Cursors.Wait;

                        var accessKey = _connectionServices.GetString(ConnectionId, "AccessKey");

                        var secretKey = _connectionServices.GetString(ConnectionId, "SecretKey");

                        var regionalEndPoint = _connectionServices.GetString(ConnectionId, "RegionalEndPoint");
                        
                        // Any missing credential value aborts the attempt before the network call,
                        // and the catch below shows this message in an alert.
                        if (secretKey == null || accessKey == null || regionalEndPoint == null)
                        {
                            throw new ConnectorException(Resources.CREDENTIALS_NOT_FOUND);
                        }

                        // Unsignaled while authenticating, so OnDispose's WaitOne waits until this
                        // call finishes or throws.
                        _waitForConnect.Reset();
                        try
                        {
                            (amazonS3Client, buckets) = await Login.AuthenticateAsync(accessKey,
                                secretKey,
                                regionalEndPoint,
                                cancellationToken);
                        }
                        finally
                        {
                            // Set in finally so that disposal is released even when authentication
                            // fails or is cancelled.
                            _waitForConnect.Set();
                        }
                    }
                    else
                    {
                        return;
                    }
                }
                finally
                {
                    IsBusy = false;
                    IsEnabled = true;
                    Mouse.OverrideCursor = null;
                }

                // Reached only when neither the return nor an exception left the inner block.
                OnLoggedInEvent(amazonS3Client, buckets);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Once the token is cancelled, any failure is treated as a side effect of the
                // cancellation and no alert is shown.
                if (cancellationToken.IsCancellationRequested == false)
                {
                    // Uses the inner exception's message when there is one, since it can describe
                    // the underlying cause more closely than the outer one.
                    if (ex.InnerException != null)
                    {
                        TelerikWindowManager.Alert(AmazonS3Constants.MessageBoxCaption, string.Format(Resources.CONNECT_ERROR, ex.InnerException.Message));
                    }
                    else
                    {
                        TelerikWindowManager.Alert(AmazonS3Constants.MessageBoxCaption, string.Format(Resources.CONNECT_ERROR, ex.Message));
                    }
                }
            }
            finally
            {
                IsBusyContent = string.Empty;
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            set => SetNotifyingProperty(() => IsBusy, ref _isBusy, value);
        }

        private string _accessKey;

        /// <summary>
        /// Each credential setter also writes the new value into the shared settings object, so the
        /// settings stay current with what is typed.
        /// </summary>
        public string AccessKey
        {
            get => _accessKey;
            set
            {
                _settings.AccessKey = value;
                _accessKey = value;
                OnPropertyChanged(nameof(AccessKey));
            }
        }

        private string _secretKey;
        public string SecretKey
        {
            get => _secretKey;
            set
            {
                _settings.SecretKey = value;
                _secretKey = value;
                OnPropertyChanged(nameof(SecretKey));
            }
        }

        private string _regionalEndPoint;

        public string RegionalEndPoint
        {
            get => _regionalEndPoint;
            set
            {
                _settings.RegionalEndPoint = value;
                _regionalEndPoint = value;
                OnPropertyChanged(nameof(RegionalEndPoint));
            }
        }
        
        private bool _isConnector;

        public bool IsConnector
        {
            get => _isConnector;
            set => SetNotifyingProperty(() => IsConnector, ref _isConnector, value);
        }

        private string _isBusyContent;

        public string IsBusyContent
        {
            get => _isBusyContent;
            set
            {
                _isBusyContent = value;
                OnPropertyChanged(nameof(IsBusyContent));
            }
        }

        public string ConnectionId
        {
            get => _settings.ConnectionId;
            set
            {
                if (_settings.ConnectionId == value)
                    return;
                // The name is looked up before either settings field changes, so an id missing
                // from Connections makes the dictionary indexer throw and leaves the settings as
                // they were.
                _settings.Connection = Connections[value];
                _settings.ConnectionId = value;
                OnPropertyChanged(nameof(Connection));
                OnPropertyChanged(nameof(ConnectionId));
            }
        }

        public string Connection => _settings.Connection;

        /// <summary>
        /// Asks the connection services again on every read.
        /// </summary>
        public IReadOnlyDictionary<string, string> Connections => _connectionServices.GetConnections();

        private void OnLoggedInEvent(AmazonS3Client amazonS3Client, IEnumerable<string> buckets)
        {
            LoggedInEvent?.Invoke(this, new LoggedInEventArgs(amazonS3Client, buckets));
        }

        /// <summary>
        /// Only raises CancelledEvent; an attempt in progress is cancelled only during disposal,
        /// through CancelConnectionRequest.
        /// </summary>
        private void DoCancel()
        {
            OnCancelledEvent();
        }

        private void CancelConnectionRequest()
        {
            if (IsBusy)
                _cancellationTokenSource?.Cancel();
        }

        protected virtual void OnCancelledEvent()
        {
            CancelledEvent?.Invoke(this, EventArgs.Empty);
        }

        private bool _isLegacyLogin;

        public bool IsLegacyLogin
        {
            get => _isLegacyLogin;
            set
            {
                _isLegacyLogin = value;
                OnPropertyChanged(nameof(IsLegacyLogin));
            }
        }

        private bool _isNotNewConnector;

        public bool IsNotNewConnector
        {
            get => _isNotNewConnector;
            set
            {
                _isNotNewConnector = value;
                OnPropertyChanged(nameof(IsNotNewConnector));
            }
        }

        /// <summary>
        /// Signals cancellation first so a pending authentication can end, then waits for the
        /// handle before disposing it.
        /// </summary>
        protected override async void OnDispose()
        {
            CancelConnectionRequest();

            // The wait runs on a thread-pool thread so the UI thread is not blocked while a
            // connect finishes.
            await Task.Run(() =>
            {
                _waitForConnect?.WaitOne();
            });

            _waitForConnect?.Dispose();
            _waitForConnect = null;
            
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
        }
    }
}
