/*
 * Works out, from the text before a caret, what kind of expression position the caret is in, and
 * then edits the expression text to match. GetExpressionState scans backwards from the caret and
 * returns a state plus, for tag or function states, the offset of the opening '[' or '('.
 * InsertText takes that pair and does one of three things: it inserts at the caret, replaces the
 * name after the delimiter, or wraps the new text in parentheses. GetTagNames works on its own,
 * pulling tag names out of a whole expression.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Qualeto.Metadata.Ui.Helpers
{
    public class ExpressionHelper
    {
        /// <summary>
        /// ExpectingMetadata and ExpectingFunction share the values of Emtpy and InsertFunction, so
        /// a switch case on one also matches the other.
        /// </summary>
        public enum ExpressionState
        {
            Emtpy,
            InString,
            InMetadataData,
            InFunction,
            InsertFunction,
            InMetadataTag,
            ExpectingMetadata = Emtpy,
            ExpectingFunction = InsertFunction
        }

        public class ExpressionStateInformation
        {

            public ExpressionState Expression;
            /// <summary>
            /// -1 means no delimiter has been recorded.
            /// </summary>
            public int OpeningDelimeterOffset = -1;
            public int ClosingDelimeterOffset = -1;

        }

        /// <summary>
        /// Walks left from offset - 1. The first bracket or parenthesis found outside quotes fixes
        /// the state, and later ones are ignored. Example: "[Ta" with caret 3 reaches '[' at 0 and
        /// gives InMetadataData with opening offset 0. With "[Tag " and caret 5, the scan sees a
        /// space right before the caret, then a letter, then '[', and gives InsertFunction.
        /// </summary>
        public static ExpressionState GetExpressionState(string text, int offset, out int openingDelimeterOffset)
        {
            openingDelimeterOffset = -1;

            // A caret at the start has nothing before it, so no scan is done.
            if (offset == 0)
            {
                return ExpressionState.Emtpy;
            }

            // firstLetter marks whitespace directly before the caret; secondLetter marks a
            // non-space character to the left of it, so a finished word precedes the caret.
            bool firstLetter = false;
            bool secondLetter = false;

            bool inString = false;
            var state = ExpressionState.Emtpy;
            for (int i = offset - 1; i >= 0; i--)
            {
                var letter = text[i];
                switch (letter)
                {
                    // An odd number of quotes seen so far means the scan is inside a string
                    // literal.
                    case '"':
                        inString = !inString;
                        continue;
                    case '[':
                    {
                        if (state != ExpressionState.Emtpy)
                        {
                        }
                        else if (inString)
                        {
                            return ExpressionState.InString;
                        }
                        else if (firstLetter && secondLetter)
                        {
                            state = ExpressionState.InsertFunction;
                        }
                        else
                        {
                            openingDelimeterOffset = i;
                            state = ExpressionState.InMetadataData;
                        }

                        continue;
                    }
                    // A ']' met before any opener returns InString, so InsertText inserts plainly
                    // at the caret.
                    case ']':
                    {
                        if (state != ExpressionState.Emtpy)
                        {
                        }
                        else
                            return ExpressionState.InString;
                        continue;
                    }
                    case '(':
                    {
                        if (state != ExpressionState.Emtpy)
                        {
                        }
                        else
                        {
                            openingDelimeterOffset = i;
                            state = ExpressionState.InFunction;
                        }

                        continue;
                    }
                    // A ')' met first means the caret follows a finished function, so a new
                    // function is expected.
                    case ')':
                    {
                        if (state != ExpressionState.Emtpy)
                        {
                        }
                        else
                            state = ExpressionState.InsertFunction;
                        continue;
                    }
                }

                // Quotes and delimiters skip these checks through continue, so only ordinary
                // characters set the flags.
                if (offset - i == 1 && char.IsWhiteSpace(letter))
                {
                    firstLetter = true;
                }

                if (firstLetter && !char.IsWhiteSpace(letter))
                {
                    secondLetter = true;
                }

            }

            // Any delimiter offset recorded while the string count is odd is discarded.
            if (inString)
            {
                openingDelimeterOffset = -1;
            }

            return inString ? ExpressionState.InString : state;
        }

        /// <summary>
        /// The names of the tags an expression uses: the text after each '[' up to ']', '(' or a space.
        /// </summary>
        public static IEnumerable<string> GetTagNames(string text)
        {
            // Quotes and braces also end a name, "[" or "[]" alone yields nothing, and null counts
            // as empty; "[A(x) [B]" gives A and B.
            return Regex.Matches(text ?? "", @"\[([^\[\]\(\)""{}\s]+)").Cast<Match>().Select(m => m.Groups[1].Value);
        }

        /// <summary>
        /// Only the two replacing states use openingDelimeterOffset; GetExpressionState sets it for
        /// exactly those states.
        /// </summary>
        public static string InsertText(ExpressionState expressionState, string text, string textToInsert, int caretOffset, int openingDelimeterOffset)
        {
            switch (expressionState)
            {
                case ExpressionState.Emtpy:
                    return text.Insert(caretOffset, textToInsert);
                case ExpressionState.InString:
                    return text.Insert(caretOffset, textToInsert);
                case ExpressionState.InMetadataData:
                {
                    // The name runs from after '[' to the first ']', '(', space or line break. In
                    // "[Ta] x", ']' at 3 gives length 2 and "Ta" is replaced. With no end found,
                    // the length is negative, so Replace keeps text through '[' and appends: "[Ta"
                    // becomes "[" plus the tag.
                    int selectionLength = text.IndexOfAny(new[] { ']', '(', ' ', '\r', '\n' }, openingDelimeterOffset + 1) -
                                          (openingDelimeterOffset + 1);
                    return text.Replace(openingDelimeterOffset + 1, selectionLength, textToInsert);
                }
                case ExpressionState.InFunction:
                {
                    // Stops at ']', ')' or a space, so "(tri)" with '(' at 0 replaces the three
                    // letters "tri".
                    int selectionLength = text.IndexOfAny(new[] { ']', ')', ' ' }, openingDelimeterOffset + 1) -
                                          (openingDelimeterOffset + 1);
                    return text.Replace(openingDelimeterOffset + 1, selectionLength, textToInsert);
                }
                case ExpressionState.InsertFunction:
                    return text.Insert(caretOffset, "(" + textToInsert + ")");
                // InMetadataTag falls here and leaves the text unchanged.
                default:
                    return text;
            }
        }
    }

}
