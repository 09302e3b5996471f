using System;
using Qualeto.Connector.SharePoint.Helpers;
using Qualeto.Connector.SharePoint.ViewModels;

namespace Qualeto.Connector.SharePoint.Views
{
    /// <summary>
    /// The setup window: the connection step, then the settings until Save, Cancel or Log out.
    /// </summary>
    public partial class SharePointSetup
    {
        public SharePointSetup(IConnectionServices connectionServices, SharePointSettings settings)
        {
            InitializeComponent();
            var vm = new SharePointSetupViewModel(this, connectionServices, settings);
            // Only Save sets the dialog result here, and setting it closes a window shown as a
            // dialog.
            vm.SavedEvent += (o, args) => DialogResult = true;
            DataContext = vm;
            // The view model is disposed however the window closes.
            Closed += (o, args) => vm.Dispose();
        }
    }
}
