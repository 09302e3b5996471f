using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Qualeto.Connector.SharePoint.Helpers
{
    /// <summary>
    /// Encodes names the way SharePoint accepts them: file names without the characters it refuses,
    /// column titles as internal names.
    /// </summary>
    public static class UriEncoder
    {
        /// <summary>
        /// Every character listed here is ASCII, so two hex digits are enough for each one.
        /// </summary>
        private const string IllegalFileNameCharacters = "\"*:<>?/\\|#%&~{}";
        private const int MaximumColumnNameLength = 32;

        /// <summary>%-encodes the characters SharePoint refuses in a file or folder name; [ and ] stay.</summary>
        public static string EncodeSharepointFileName(string fileName)
        {
            var encoded = new StringBuilder();
            foreach (var c in fileName)
            {
                // For example, '#' becomes %23, and '%' itself becomes %25.
                if (IllegalFileNameCharacters.IndexOf(c) >= 0)
                    encoded.Append('%').Append(((int)c).ToString("X2", CultureInfo.InvariantCulture));
                else
                    encoded.Append(c);
            }
            // Spaces are trimmed first, then dots, so a space inside the dots stays: ". a" becomes
            // " a". A name made only of dots and spaces becomes empty.
            return encoded.ToString().Trim().Trim('.');
        }

        /// <summary>A list item attachment's name (without extension): the refused characters become '_'.</summary>
        public static string EncodeSharepointAttachmentName(string fileName)
        {
            // For example, "a#b" gives "a%23b" and then "a_23b".
            return EncodeSharepointFileName(fileName).Replace('%', '_');
        }

        public static string Encode(string value)
        {
            // Unlike EncodeSharepointFileName, this escapes every reserved character, and a space
            // becomes %20.
            return Uri.EscapeDataString(value);
        }

        /// <summary>The internal name of an encoded column title: %20 becomes _x0020_, cut to 32 characters.</summary>
        public static string EncodeSharepointColumnName(string encodedTitle)
        {
            // For example, "My%20Col" becomes "My_x0020_Col". Hex digits are lowered, so %2F
            // becomes _x002f_.
            var name = Regex.Replace(encodedTitle, "%([0-9A-Fa-f]{2})", m => "_x00" + m.Groups[1].Value.ToLowerInvariant() + "_");
            // The cut comes after the replacement, so each _x00hh_ counts as seven of the 32
            // characters.
            return name.Length > MaximumColumnNameLength ? name.Substring(0, MaximumColumnNameLength) : name;
        }
    }
}
