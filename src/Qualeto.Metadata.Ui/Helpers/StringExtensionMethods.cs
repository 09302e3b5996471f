/*
 * String helpers that return -1, or still build a result, where the framework methods would throw
 * on an out-of-range index or length.
 */
using System;

namespace Qualeto.Metadata.Ui.Helpers
{
    public static class StringExtensionMethods
    {
        public static int SafeIndexOf(this string text, char character, int index)
        {
            if (index > text.Length)
            {
                return -1;
            }

            // An index at the end has nothing left to search.
            if (index == text.Length)
            {
                return -1;
            }
            
            return text.IndexOf(character, index);
        }

        public static int SafeLastIndexOf(this string text, char character, int index)
        {
            if (index > text.Length)
            {
                return -1;
            }

            // An index at the end searches the whole string instead.
            if (index == text.Length)
            {
                return text.LastIndexOf(character);
            }
            
            return text.LastIndexOf(character, index);
        }

        /// <summary>
        /// Removes length characters at index and puts textToInsert there; "abcdef".Replace(1, 2,
        /// "X") gives "aXdef". Only a negative index throws.
        /// </summary>
        public static string Replace(this string text, int index, int length, string textToInsert)
        {
            if (index < 0)
            {
                throw new ArgumentOutOfRangeException("index");
            }

            // An index past the end just appends.
            if (index > text.Length)
            {
                return text + textToInsert;
            }

            // A length that runs past the end drops everything from index on.
            if (length > text.Length - index)
            {
                return text.Remove(index) + textToInsert;
            }

            if (length == 0)
            {
                return text.Insert(index, textToInsert);
            }

            // A negative length also drops everything from index on.
            if (length < 0)
            {
                return text.Substring(0, index) + textToInsert;
            }
            
            return text.Substring(0, index) + textToInsert + text.Substring(index + length);
        }
    }
}
