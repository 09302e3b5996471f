/*
 * Completion entry for tag names: Complete passes the name and segment offset to DoCompletion.
 * DoCompletion finds the expression state and replaces the whole document text through
 * ExpressionHelper.InsertText.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace Qualeto.Metadata.Ui.Helpers
{
    internal class SvTagCompletionData : ICompletionData
    {
        private readonly BitmapImage _image;

        public SvTagCompletionData(string text, string imageUri)
        {
            Text = text;
            _image = new BitmapImage(new Uri(imageUri));
        }

        public ImageSource Image => _image;

        public string Text { get; }

        public object Content => Text;

        public object Description => null;

        public double Priority => 0;

        /// <summary>
        /// Inserts the name unchanged; the caret is not moved and exceptions are not caught. Inside
        /// "[Ta" with no closing bracket, the result is "[" plus the name.
        /// </summary>
        public static void DoCompletion(TextArea textArea, string text, int offset)
        {
            var originalText = textArea.Document.Text;
            var expressionState = ExpressionHelper.GetExpressionState(originalText, offset, out var openingDelimeterOffset);

            textArea.Document.Text = ExpressionHelper.InsertText(expressionState, originalText, text, offset, openingDelimeterOffset);
        }

        public void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs)
        {
            DoCompletion(textArea, Text, completionSegment.Offset);
        }
    }
}
