/*
 * Wraps a metadata item for display, passing Value reads and writes through to the item's Info and
 * raising change notifications. A pale red background and the error message as tooltip mark an
 * item in error; otherwise the background is white and the tooltip shows the value.
 */
using System.Windows.Media;
using Qualeto.Metadata.Ui.Models;
using ScannerVision.Client.Ui.Common.ViewModels;

namespace Qualeto.Metadata.Ui.Helpers
{
    internal class MetadataDisplayItem : ViewModelBase
    {
        private readonly IMetadataItem _metadataItem;
        private SolidColorBrush _background;

        public MetadataDisplayItem(IMetadataItem metadataItem) : this(metadataItem, false, "")
        {

        }
        public MetadataDisplayItem(IMetadataItem metadataItem, bool inError, string errorMessage)
        {
            _metadataItem = metadataItem;

            string color = inError ? "#FFFFC5C5" : "#FFFFFFFF";
            Background = (SolidColorBrush)new BrushConverter().ConvertFrom(color);
            // Set once here, so a later Value change does not update the tooltip.
            Tooltip = inError ? errorMessage : metadataItem.Info.Value;
        }

        private static string GetDisplayName(string name)
        {
            // Returns the name unchanged; a null name becomes an empty string.
            return string.Format("{0}", name);
        }

        public string Name => GetDisplayName(_metadataItem.Name);

        public string Value
        {
            get => _metadataItem.Info.Value;
            set
            {
                _metadataItem.Info.Value = value;
                OnPropertyChanged("Value");
            }
        }

        public SolidColorBrush Background
        {
            get => _background;
            set
            {
                _background = value;
                OnPropertyChanged("Background");
            }
        }

        public string Tooltip { get; private set; }
    }

}
