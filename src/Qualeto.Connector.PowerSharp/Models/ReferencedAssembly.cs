/*
 * An assembly entry with a name and path that a list can show as selectable; only IsSelected goes
 * through the base class's SetNotifyingProperty helper.
 */
using System.Windows;
using ScannerVision.Client.Ui.Common.ViewModels;

namespace Qualeto.Connector.PowerSharp.Models
{
    public class ReferencedAssembly : ViewModelBase
    {
        private bool _isSelected = false;

        /// <summary>
        /// The base class is given no owning window.
        /// </summary>
        public ReferencedAssembly() : base((Window)null)
        {
        }

        public string Name { get; set; }
        public string AssemblyPath { get; set; }
        public bool IsSelected
        {
            get { return _isSelected; }
            set { SetNotifyingProperty(() => IsSelected, ref _isSelected, value); }
        }
    }
}
