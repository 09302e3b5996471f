/*
 * A WPF dialog that hands the owner window and a collection of referenced assemblies to a view
 * model, which it sets as the data context for binding. Save calls the view model's Save and then
 * sets DialogResult to true; Cancel sets it to false.
 */
namespace Qualeto.Connector.PowerSharp.Views {
    
    
    public partial class AddAssemblyReference : System.Windows.Window {
        private readonly Qualeto.Connector.PowerSharp.ViewModels.AddAssemblyReferenceViewModel _viewModel;
        /// <summary>
        /// Default constructor
        /// </summary>
        public AddAssemblyReference() {
            this.InitializeComponent();
        }

        /// <summary>
        /// Constructor with properties
        /// </summary>
        public AddAssemblyReference(System.Windows.Window owner, System.Collections.Generic.ICollection<Qualeto.Connector.PowerSharp.Models.ReferencedAssembly> referencedAssemblies) {
            this.InitializeComponent();
            
            this._viewModel = new Qualeto.Connector.PowerSharp.ViewModels.AddAssemblyReferenceViewModel(owner, referencedAssemblies);
            DataContext = _viewModel;
        }

        #region Events

        private void BtnSaveClick(object sender, System.Windows.RoutedEventArgs e) {
            // With the parameterless constructor there is no view model, so Save is skipped but
            // the result is still true.
            this._viewModel?.Save();
            DialogResult = true;
        }

        private void BtnCancelClick(object sender, System.Windows.RoutedEventArgs e) {
            DialogResult = false;
        }

        #endregion
    }
}
