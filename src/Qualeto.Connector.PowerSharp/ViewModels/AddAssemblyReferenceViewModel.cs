/*
 * View model for the dialog that picks framework assemblies to reference. The owner constructor
 * lists every name from Assemblies.GetAssemblyNames for which QueryAssemblyInfo returns a
 * non-empty path. It preselects the entries already present in the caller's collection, matched by
 * name. Save writes the current selection back into that same caller-owned collection.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Qualeto.Connector.PowerSharp.Models;
using Qualeto.Connector.PowerSharp.PowerSharpHelpers;
using ScannerVision.Client.Ui.Common.ViewModels;

namespace Qualeto.Connector.PowerSharp.ViewModels
{
    public class AddAssemblyReferenceViewModel : ViewModelBase
    {
        /// <summary>
        /// The caller's collection, which Save edits in place rather than returning a new one.
        /// </summary>
        private readonly ICollection<ReferencedAssembly> _referencedAssemblies;
        public ObservableCollection<ReferencedAssembly> FrameworkReferences { get; } = new ObservableCollection<ReferencedAssembly>();

        /// <summary>
        /// Loads nothing and has no collection to save into; only the other constructor fills
        /// FrameworkReferences.
        /// </summary>
        public AddAssemblyReferenceViewModel() : base(null)
        {
        }

        public AddAssemblyReferenceViewModel(Window owner, ICollection<ReferencedAssembly> referencedAssemblies) : base(owner)
        {
            _referencedAssemblies = referencedAssemblies;
            LoadFrameWorkAssemblies();
        }

        /// <summary>
        /// The collection is cleared first, so deselected assemblies are dropped. What is added
        /// back are the ReferencedAssembly objects from FrameworkReferences themselves.
        /// </summary>
        public void Save()
        {
            _referencedAssemblies.Clear();
            foreach (var r in FrameworkReferences.Where(r => r.IsSelected))
                _referencedAssemblies.Add(r);
        }

        public void LoadFrameWorkAssemblies()
        {
            FrameworkReferences.Clear();
            foreach (var asm in Assemblies.GetAssemblyNames())
            {
                var assemblyPath = Assemblies.QueryAssemblyInfo(asm);
                // Names without a resolved path are skipped, so they never appear in the list.
                if (!string.IsNullOrEmpty(assemblyPath))
                    FrameworkReferences.Add(new ReferencedAssembly
                    {
                        Name = asm, AssemblyPath = assemblyPath, IsSelected = _referencedAssemblies.Any(i =>
                            string.Compare(i.Name, asm, System.StringComparison.InvariantCultureIgnoreCase) == 0)
                    });
            }
        }
        
        public string SaveButtonCaption => Properties.Resources.SAVE_BUTTON;
        public string CancelButtonCaption => Properties.Resources.CANCEL_BUTTON;
        public string FrameworkAssembliesCaption => Properties.Resources.FRAMEWORK_ASSEMBLIES;
        public string AddAssemblyReferenceTitle => Properties.Resources.ADD_ASSEMBLY_REFERENCE;
    }
}
