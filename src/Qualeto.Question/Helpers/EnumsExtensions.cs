/*
 * Reads the DescriptionAttribute text of an enum member by reflection and swaps four fixed
 * description strings for short codes. Callers get the code, the plain description, or an empty
 * string when the member has no attribute.
 */
using System;
using System.Reflection;

namespace Qualeto.Question.Helpers
{
    /// <summary>
    /// Returns the description of the enumerable
    /// </summary>
    public static class EnumsExtensions
    {
        /// <summary>
        /// Gets the description attribute of an Enum
        /// </summary>
        /// <param name="value">enumerable</param>
        /// <returns>the description of the enumerable. Otherwise, returns empty string</returns>
        public static string GetDescription(this Enum value)
        {
            // The field is looked up by the name ToString gives, so the value must be a single
            // defined member. A combined or undefined value yields a name with no field, GetField
            // returns null and the chained call throws.
            var attributes = value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), true);
            if (attributes.Length != 0)
            {
                var dAttributes = (System.ComponentModel.DescriptionAttribute)attributes[0];
                string description = dAttributes.Description;
                string qtName = GetQTName(description);
                // An empty result means no short code matched, so the description is kept:
                // "PART_Number_Questions" becomes "NBQ", while any other text is returned as it
                // is.
                if (!string.IsNullOrEmpty(qtName))
                {
                    description = qtName;
                }
                return description;
            }
            return string.Empty;
        }

        private static string GetQTName(string desc)
        {
            // Each match is an exact, case-sensitive ordinal comparison.
            if (desc.Equals("PART_Text_Box_Questions"))
            {
                return "TBQ";
            }
            else if (desc.Equals("PART_Picklist_Questions"))
            {
                return "PPQ";
            }
            else if (desc.Equals("PART_Number_Questions"))
            {
                return "NBQ";
            }
            else if (desc.Equals("PART_Combo_Questions"))
            {
                return "PCBQ";
            }
            return "";
        }
    }
}
