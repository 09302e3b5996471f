/*
 * Creates the connection step's view model and makes it the control's data context. The setup flow
 * subscribes to the exposed ViewModel's events and disposes of it.
 */
using System.Windows;
using Qualeto.Connector.AmazonS3.Models;
using Qualeto.Connector.AmazonS3.ViewModels;

namespace Qualeto.Connector.AmazonS3.UserControls
{
    /// <summary>
    /// The connection step: pick a connection and connect.
    /// </summary>
    public partial class AmazonS3LoginControl
    {
        public AmazonS3LoginControl(Window owner, IConnectionServices connectionServices, AmazonS3ConnectorSettings settings)
        {
            InitializeComponent();
            ViewModel = new AmazonS3LoginControlViewModel(owner, connectionServices, settings, true);
            DataContext = ViewModel;
        }

        public AmazonS3LoginControlViewModel ViewModel { get; }
    }
}
