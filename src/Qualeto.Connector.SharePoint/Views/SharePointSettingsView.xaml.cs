namespace Qualeto.Connector.SharePoint.Views
{
    /// <summary>
    /// The settings step of the setup window, over SharePointSettingsViewModel.
    /// </summary>
    public partial class SharePointSettingsView
    {
        /// <summary>
        /// SharePointSetupViewModel sets the DataContext right after construction.
        /// </summary>
        public SharePointSettingsView()
        {
            InitializeComponent();
        }
    }
}
