/*
 * Static helpers for the Google Drive connector: argument null checks, mapping of connector
 * exceptions to user-facing resource messages, and Base64 encoding of strings.
 */
using System;
using System.Text;
using Qualeto.Connector.GoogleDrive.Properties;

namespace Qualeto.Connector.GoogleDrive.Helpers
{
    public class CommonFunctions
    {
        public static void ValidateNullArgument(object argumentValue, string argumentName)
        {
            if (argumentValue == null)
            {
                throw new ArgumentNullException(argumentName);
            }
        }

        /// <summary>The message to show for a failed call to Google Drive.</summary>
        public static string GetExceptionMessage(Exception exception) =>
            exception is AccessDeniedException ? Resources.GOOGLE_DRIVE_ACCESS_DENIED :
            exception is ConnectionTimeoutException ? Resources.CONNECTION_TIMEOUT : exception.Message;

        /// <summary>
        /// The text is taken as UTF-16 bytes (Encoding.Unicode) before Base64, so Decode64 must use
        /// the same encoding; null gives an empty string.
        /// </summary>
        public static string Encode64(string text) => text == null ? string.Empty :
            Convert.ToBase64String(Encoding.Unicode.GetBytes(text));

        /// <summary>
        /// Reverses Encode64; input that is not valid Base64 makes Convert.FromBase64String throw
        /// FormatException.
        /// </summary>
        public static string Decode64(string text) => text == null ? string.Empty :
            Encoding.Unicode.GetString(Convert.FromBase64String(text));
    }
}
