using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Amazon.S3;
using Qualeto.Connector.AmazonS3.Models;
using Qualeto.Connector.AmazonS3.Properties;
using Qualeto.Connector.AmazonS3.ViewModels;

namespace Qualeto.Connector.AmazonS3.UserControls
{
    /// <summary>
    /// Interaction logic for AmazonS3SettingsControl.xaml
    /// </summary>
    public partial class AmazonS3SettingsControl : UserControl
    {
        #region Events

        /// <summary>
        /// Cancel button click event
        /// </summary>
        public event EventHandler<EventArgs> CancelledEvent;

        /// <summary>
        /// LogOut event
        /// </summary>
        public event EventHandler<EventArgs> LoggedOutEvent;

        /// <summary>
        /// SaveFolder Event
        /// </summary>
        public event EventHandler<EventArgs> SavedEvent;

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="settings"></param>
        /// <param name="amazonS3Client"></param>
        /// <param name="buckets"></param>
        public AmazonS3SettingsControl(Window owner, AmazonS3ConnectorSettings settings, AmazonS3Client amazonS3Client, IEnumerable<string> buckets)
        {
            InitializeComponent();

            // The client and bucket names produced by the login step are handed on to the settings
            // view model.
            var viewModel = new AmazonS3SettingsControlViewModel(owner, settings, amazonS3Client, buckets);

            // The view model's events are re-raised with this control as the sender. Subscribers
            // attach to the control, not the view model.
            viewModel.LoggedOutEvent += LoggedOutEventHandler;

            viewModel.SavedEvent += SavedEventHandler;

            DataContext = viewModel;
        }

        /// <summary>
        /// Savedevent handler
        /// </summary>
        /// <param name="o"></param>
        /// <param name="eventArgs"></param>
        private void SavedEventHandler(object o, EventArgs eventArgs)
        {
            SavedEvent?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Logged Out event handler
        /// </summary>
        /// <param name="o"></param>
        /// <param name="eventArgs"></param>
        private void LoggedOutEventHandler(object o, EventArgs eventArgs)
        {
            LoggedOutEvent?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Cancel button click event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnCancelClick(object sender, RoutedEventArgs e)
        {
            // Cancel comes from this control's own button, not from the view model.
            CancelledEvent?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Button to show or hide file group of questions
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ShowQuestionBtn_Click(object sender, RoutedEventArgs e)
        {
            //Switch the text on the button to provide user to see what will happen if they click it.
            ShowQuestionBtn.Content = ShowQuestionBtn.Content.ToString() == Properties.Resources.SHOW_QUESTIONS ? Properties.Resources.HIDE_QUESTIONS : Properties.Resources.SHOW_QUESTIONS;
            // IsVisible is also false while the panel is not rendered, so a panel that is not
            // shown is always made visible. Any caption other than the show text switches back to
            // it.
            StackPanelQuestions.Visibility = StackPanelQuestions.IsVisible ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
