/*
 * Groups metadata tags of one type under a name for display, with an icon chosen from the type and
 * an IsExpanded flag that raises change notifications.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Qualeto.Metadata.Ui.Models;
using Qualeto.Metadata.Ui.ViewModels;
using ScannerVision.Client.Ui.Common.ViewModels;

namespace Qualeto.Metadata.Ui.Helpers
{
    public class MetadataGroup : ViewModelBase
    {
        /// <summary>
        /// Pack URI into this assembly's Images folder; {0} takes the file name.
        /// </summary>
        private const string RESOURCES_URI =
            "pack://application:,,,/Qualeto.Metadata.Ui;component/Images/{0}";

        private bool _isExpanded;

        /// <summary>
        /// Keyed by tag name with the default comparer, which is case-sensitive.
        /// </summary>
        public Dictionary<string, IEditorMetadataItem> Tags { get; } = new Dictionary<string, IEditorMetadataItem>();

        public MetadataGroup(MetadataType group, string groupName)
        {
            Group = group;
            GroupName = groupName;
            // Standard and Runtime share one icon, as do Connector, Question and File; any type
            // not listed leaves Image null.
            switch (group)
            {
                case MetadataType.Standard:
                case MetadataType.Runtime:
                    Image = new BitmapImage(new Uri(string.Format(RESOURCES_URI, "Standard.png")));
                    break;
                case MetadataType.Global:
                    Image = new BitmapImage(new Uri(string.Format(RESOURCES_URI, "Global.png")));
                    break;
                case MetadataType.Computed:
                    Image = new BitmapImage(new Uri(string.Format(RESOURCES_URI, "Computed.png")));
                    break;
                case MetadataType.Template:
                    Image = new BitmapImage(new Uri(string.Format(RESOURCES_URI, "Template.png")));
                    break;
                case MetadataType.Connector:
                case MetadataType.Question:
                case MetadataType.File:
                    Image = new BitmapImage(new Uri(string.Format(RESOURCES_URI, "Connector.png")));
                    break;
            }
        }

        public ImageSource Image { get; }

        public MetadataType Group { get; }

        public string GroupName { get; }

        public bool IsExpanded
        {
            get => _isExpanded;
            set => SetNotifyingProperty(() => IsExpanded, ref _isExpanded, value);
        }
    }
}
