/*
 * A one-way WPF value converter that turns a FolderType into the image source for that kind of
 * folder. The three Image properties must be set before binding, because Convert returns their
 * Source directly.
 */
using System;
using System.Windows.Controls;
using System.Windows.Data;
using Qualeto.Connector.GoogleDrive.Model;

namespace Qualeto.Connector.GoogleDrive.Helpers
{
    public class FolderTypeToImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value is treated as FolderType.Normal, so unset bindings show the normal
            // folder image.
            switch ((FolderType)(value ?? FolderType.Normal))
            {
                case FolderType.Normal:
                    return NormalFolderImage.Source;
                case FolderType.Share:
                    return SharedFolderImage.Source;
                case FolderType.Drive:
                    return DriveFolderImage.Source;
                default:
                    // Any FolderType value outside the three handled cases throws.
                    throw new ArgumentOutOfRangeException();
            }         
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public Image NormalFolderImage { get; set; }
        public Image SharedFolderImage { get; set; }

        public Image DriveFolderImage { get; set; }
    }
}
