/*
 * One line of script output, holding its level and message.
 */
namespace Qualeto.Connector.PowerSharp.Models
{
    public class ScriptOutputItem
    {
        public string Time { get; }
        public LogType LogType { get; }

        public string Message { get; set; }

        public ScriptOutputItem(LogType logType, string message)
        {
            LogType = logType;
            Message = message;
            // The time is stamped once, at creation, from the local clock and formatted by the
            // current culture.
            Time = System.DateTime.Now.ToLongTimeString();
        }
    }
}
