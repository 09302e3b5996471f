/*
 * Completion entry for expression functions. Complete hands the chosen name and segment offset to
 * DoCompletion, which lowercases the name. It then finds the caret's expression state, builds
 * argument templates for some functions, and works out where the caret should land. It replaces
 * the whole document text through ExpressionHelper.InsertText and then moves the caret. The three
 * helper methods return the possibly extended text and set the caret offset by reference.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace Qualeto.Metadata.Ui.Helpers
{
    internal class SvFunctionCompletionData : ICompletionData
    {
        private readonly BitmapImage _image;

        public SvFunctionCompletionData(string text, string description, string imageUri)
        {
            Text = text;
            Description = description;
            _image = new BitmapImage(new Uri(imageUri));
        }

        public ImageSource Image => _image;

        public string Text { get; }

        /// <summary>
        /// Builds a new bold blue label each time it is read.
        /// </summary>
        public object Content =>
            new Label { Content = Text, FontWeight = System.Windows.FontWeights.Bold, Foreground = new SolidColorBrush(Colors.Blue) };

        public object Description { get; }

        public double Priority => 0;

        /// <summary>
        /// Any exception is swallowed; if it comes before the document is assigned, the text is
        /// left as it was.
        /// </summary>
        public static void DoCompletion(TextArea textArea, string text, int offset)
        {
            try
            {
                // Matching on the lowercased name makes it case-insensitive, and the lowercased
                // form is what gets inserted.
                var lowerText = text.ToLower();
                var originalText = textArea.Document.Text;
                int openingDelimeterOffset;
                var expressionState = ExpressionHelper.GetExpressionState(originalText, offset, out openingDelimeterOffset);

                int caretOffset = offset;
                switch (lowerText)
                {
                    case "join":
                    case "match":
                    case "split":
                        lowerText = GetDoubleQuotedFunctionCompletion(offset, expressionState, originalText, lowerText, ref caretOffset);
                        break;
                    case "lpad":
                    case "rpad":
                        lowerText = GetSingleQuotedFunctionCompletion(offset, expressionState, originalText, lowerText, ref caretOffset);
                        break;
                    case "take":
                        lowerText = GetSpacedFunctionCompletion(offset, expressionState, originalText, lowerText, ref caretOffset);
                        break;
                    case "condition":
                        // A fixed template replaces the name whatever the state, and the caret
                        // stays at offset.
                        lowerText = "[{[\"\"]} ? [\"\"] : [\"\"]]";
                        break;
                    default:
                        switch (expressionState)
                        {
                            case ExpressionHelper.ExpressionState.InFunction:
                                // Puts the caret right after the name. For "x (jo" with caret 5,
                                // '(' is at 2, and "trim" gives caret 7, just after "(trim".
                                caretOffset = originalText.SafeLastIndexOf('(', offset) + lowerText.Length + 1;
                                break;
                            case ExpressionHelper.ExpressionState.InsertFunction:
                                // InsertText adds "(name)", so +2 puts the caret after ')'.
                                caretOffset = caretOffset + lowerText.Length + 2;
                                break;
                        }
                        break;
                }

                textArea.Document.Text = ExpressionHelper.InsertText(expressionState, originalText, lowerText, offset, openingDelimeterOffset);
                textArea.Caret.Offset = caretOffset;
            }
            catch
            {

            }
        }

        public void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs)
        {
            DoCompletion(textArea, Text, completionSegment.Offset);
        }

        /// <summary>
        /// For take, puts the caret where its space-separated argument goes. With no space before
        /// ')' or the line end, a space is appended; "(ta" becomes "(take " and the caret goes
        /// after the space. With a space already there, "(ta 5)" becomes "(take 5)" and the caret
        /// lands at 7, before ')'. When inserting a new function, "(take )" is added and the caret
        /// lands before ')'.
        /// </summary>
        private static string GetSpacedFunctionCompletion(int offset, ExpressionHelper.ExpressionState state, string docText, string completionText, ref int caretOffset)
        {
            switch (state)
            {
                case ExpressionHelper.ExpressionState.InFunction:
                    {
                        int lastParen = docText.SafeLastIndexOf('(', offset);
                        int closingParen = docText.SafeIndexOf(')', offset);

                        int firstSpace;
                        if (closingParen >= 0)
                        {
                            // The index here is relative to the substring and is only checked
                            // against -1.
                            firstSpace = docText.Substring(lastParen, closingParen - lastParen + 1).IndexOf(' ');
                        }
                        else
                        {
                            firstSpace = docText.IndexOfAny(new[] { ' ', '\r', '\n' }, lastParen);
                        }

                        if (firstSpace == -1)
                        {
                            completionText += " ";
                            caretOffset = lastParen + completionText.Length + 1;
                        }
                        else
                        {
                            caretOffset = lastParen + completionText.Length + 3;
                        }

                        break;
                    }
                case ExpressionHelper.ExpressionState.InsertFunction:
                    completionText += " ";
                    caretOffset = (caretOffset + completionText.Length) + 1;
                    break;
            }
            return completionText;
        }

        /// <summary>
        /// For lpad and rpad, adds an empty '' argument when the call has none. "(lp" becomes
        /// "(lpad ''" with the caret at 7, between the quotes. When inserting a new function,
        /// "(lpad '')" is added and the caret also ends between the quotes.
        /// </summary>
        private static string GetSingleQuotedFunctionCompletion(int offset, ExpressionHelper.ExpressionState state, string docText, string completionText, ref int caretOffset)
        {
            switch (state)
            {
                case ExpressionHelper.ExpressionState.InFunction:
                    {
                        int lastParen = docText.SafeLastIndexOf('(', offset);
                        int closingParen = docText.SafeIndexOf(')', offset);

                        int firstQuote;
                        if (closingParen >= 0)
                        {
                            firstQuote = docText.Substring(lastParen, closingParen - lastParen + 1).IndexOf('\'');
                        }
                        else
                        {
                            firstQuote = docText.SafeIndexOf('\'', lastParen);
                        }

                        if (firstQuote == -1)
                        {
                            completionText += " \'\'";
                            caretOffset = lastParen + completionText.Length;
                        }
                        else
                        {
                            caretOffset = lastParen + completionText.Length + 3;
                        }

                        break;
                    }
                case ExpressionHelper.ExpressionState.InsertFunction:
                    completionText += " \'\'";
                    caretOffset = caretOffset + completionText.Length;
                    break;
            }
            return completionText;
        }

        /// <summary>
        /// Same as the single-quoted helper with double quotes, used by join, match and split.
        /// </summary>
        private static string GetDoubleQuotedFunctionCompletion(int offset, ExpressionHelper.ExpressionState state, string docText, string completionText, ref int caretOffset)
        {
            switch (state)
            {
                case ExpressionHelper.ExpressionState.InFunction:
                    {
                        int lastParen = docText.SafeLastIndexOf('(', offset);
                        int closingParen = docText.SafeIndexOf(')', offset);

                        int firstQuote;
                        if (closingParen >= 0)
                        {
                            firstQuote = docText.Substring(lastParen, closingParen - lastParen + 1).IndexOf('\"');
                        }
                        else
                        {
                            firstQuote = docText.SafeIndexOf('\"', lastParen);
                        }

                        if (firstQuote == -1)
                        {
                            completionText += " \"\"";
                            caretOffset = lastParen + completionText.Length;
                        }
                        else
                        {
                            caretOffset = lastParen + completionText.Length + 3;
                        }

                        break;
                    }
                case ExpressionHelper.ExpressionState.InsertFunction:
                    completionText += " \"\"";
                    caretOffset = (caretOffset + completionText.Length);
                    break;
            }
            return completionText;
        }
    }
}
