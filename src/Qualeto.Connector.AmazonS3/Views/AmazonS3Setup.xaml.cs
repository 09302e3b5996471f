/*
 * Code-behind for the setup dialog. The view model's saved and cancelled events set DialogResult,
 * which closes the window and decides what ShowDialog returns. Window position and size are
 * restored from application settings on load and saved on closing.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Qualeto.Types;
using Qualeto.Connector.AmazonS3.ViewModels;
using Qualeto.Connector.AmazonS3.Models;
using Qualeto.Connector.AmazonS3.Properties;

namespace Qualeto.Connector.AmazonS3.Views
{
  public partial class AmazonS3Setup
  {
    public AmazonS3Setup(IConnectionServices connectionServices, AmazonS3ConnectorSettings settings)
    {
      InitializeComponent();

      var vm = new AmazonS3SetupViewModel(this, connectionServices, settings);

      // DialogResult true closes the window and makes ShowDialog return true, so the caller keeps
      // the edited settings.
      vm.SavedEvent += (o, args) => DialogResult = true;

      vm.CancelledEvent += (o, args) => { DialogResult = false; };

      DataContext = vm;
    }

    /// <summary>
    /// Window loaded.
    /// Set window position and dimensions.
    /// </summary>
    private void WindowLoaded(object sender, RoutedEventArgs e)
    {
      Top = Settings.Default.WindowTop;
      Left = Settings.Default.WindowLeft;
      Height = Settings.Default.WindowHeight;
      Width = Settings.Default.WindowWidth;
    }

    /// <summary>
    /// Window closing.
    /// </summary>
    private void WindowClosing(object sender, CancelEventArgs e)
    {
      Settings.Default.WindowTop = Top;
      Settings.Default.WindowLeft = Left;
      Settings.Default.WindowHeight = Height;
      Settings.Default.WindowWidth = Width;

      Settings.Default.Save();
    }

    private void Window_Closed(object sender, EventArgs e)
    {
      var vm = (AmazonS3SetupViewModel)DataContext;
      // Bindings are detached before the view model is disposed.
      DataContext = null;
      vm.Dispose();
    }
  }
}
