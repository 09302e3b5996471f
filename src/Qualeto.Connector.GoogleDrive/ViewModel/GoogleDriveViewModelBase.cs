using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Qualeto.Connector.GoogleDrive.Helpers;
using ScannerVision.Client.Ui.Common.ViewModels;

namespace Qualeto.Connector.GoogleDrive.ViewModel
{
    /// <summary>
    /// What the Google Drive windows share: the drive, a one-shot timeout timer, error messages and closing.
    /// </summary>
    public class GoogleDriveViewModelBase : ViewModelBase
    {
        private DispatcherTimer _timer;

        /// <summary>
        /// Leaves GoogleDrive and CloseCommand null.
        /// </summary>
        public GoogleDriveViewModelBase() : base(null)
        {
        }

        public GoogleDriveViewModelBase(Window owner, GoogleDrive googleDrive, Action closeAction) : base(owner)
        {
            GoogleDrive = googleDrive;
            CloseCommand = new RelayCommand(o => closeAction());
        }

        public GoogleDrive GoogleDrive { get; protected set; }

        public ICommand CloseCommand { get; }

        /// <summary>Runs onTimeout once on the UI thread, after the given seconds, unless StopTimer comes first.</summary>
        public void StartTimer(int seconds, Action onTimeout)
        {
            // Only one timeout is ever pending; starting again cancels the earlier one.
            StopTimer();
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
            _timer.Tick += (sender, e) =>
            {
                // Stopped before the callback, so it fires once and a timer started inside
                // onTimeout survives.
                StopTimer();
                onTimeout();
            };
            _timer.Start();
        }

        public void StopTimer()
        {
            _timer?.Stop();
            _timer = null;
        }

        public string GetExceptionMessage(Exception exception) => CommonFunctions.GetExceptionMessage(exception);

        /// <summary>
        /// Stops a pending timeout so onTimeout cannot run after disposal.
        /// </summary>
        protected override void OnDispose()
        {
            StopTimer();
        }
    }
}
