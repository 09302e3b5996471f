using System;
using System.Text;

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

        public static string Encode64(string text) => text == null ? string.Empty :
            Convert.ToBase64String(Encoding.Unicode.GetBytes(text));

        public static string Decode64(string text) => text == null ? string.Empty :
            Encoding.Unicode.GetString(Convert.FromBase64String(text));
    }
}
