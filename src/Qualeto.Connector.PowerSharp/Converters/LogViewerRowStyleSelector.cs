/*
 * Chooses a WPF row style for each log viewer entry from the LogType of its ScriptOutputItem,
 * using four styles that are set from outside as properties.
 */
using Qualeto.Connector.PowerSharp.Models;
using System.Windows;
using System.Windows.Controls;

namespace Qualeto.Connector.PowerSharp.Converters
{
    public class LogViewerRowStyleSelector : StyleSelector
    {
        public Style DebugStyle { get; set; }
        public Style InfoStyle { get; set; }
        public Style WarningStyle { get; set; }
        public Style ErrorStyle { get; set; }

        public override Style SelectStyle(object item, DependencyObject container)
        {
            // Items that are not a ScriptOutputItem get null, so WPF applies its default style to
            // them.
            if (!(item is ScriptOutputItem eventLogEntry))
            {
                return null;
            }

            switch (eventLogEntry.LogType)
            {
                case LogType.Debug:
                    return DebugStyle;
                case LogType.Info:
                    return InfoStyle;
                case LogType.Warning:
                    return WarningStyle;
                case LogType.Error:
                    return ErrorStyle;
                // A value outside the enum, such as (LogType)7, falls back to the Info style.
                default:
                    return InfoStyle;
            }
        }
    }
}
