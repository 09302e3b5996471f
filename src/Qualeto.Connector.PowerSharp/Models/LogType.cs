/*
 * Four log levels, numbered 0 to 3, that decide the style of each output row.
 */
namespace Qualeto.Connector.PowerSharp.Models
{
    public enum LogType
    {
        Debug = 0,
        Info = 1,
        Warning = 2,
        Error = 3
    }
}
