// Stand-in for AvalonEdit: TextEditor shows a TextArea (a TextBox) over a TextDocument that holds
// the text as a string; only the members the parts use.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : ContentControl
    {
        public TextEditor()
        {
            TextArea = new TextArea(new TextDocument());
            Content = TextArea;
            Document.Changed += (s, e) => TextChanged?.Invoke(this, EventArgs.Empty);
        }

        public TextArea TextArea { get; }

        public TextDocument Document => TextArea.Document;

        public string Text
        {
            get => Document.Text;
            set => Document.Text = value;
        }

        public int CaretOffset
        {
            get => TextArea.Caret.Offset;
            set => TextArea.Caret.Offset = value;
        }

        public int SelectionStart
        {
            get => TextArea.SelectionStart;
            set => TextArea.SelectionStart = value;
        }

        public int SelectionLength
        {
            get => TextArea.SelectionLength;
            set => TextArea.SelectionLength = value;
        }

        public event EventHandler TextChanged;
    }
}

namespace ICSharpCode.AvalonEdit.Document
{
    public interface ISegment
    {
        int Offset { get; }
        int Length { get; }
        int EndOffset { get; }
    }

    public class TextDocument
    {
        private string _text = "";

        public string Text
        {
            get => _text;
            set
            {
                // A null value becomes an empty string here, whereas AvalonEdit's TextDocument
                // throws ArgumentNullException.
                _text = value ?? "";
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Insert(int offset, string text) => Text = _text.Insert(offset, text);

        public void Replace(int offset, int length, string text) => Text = _text.Remove(offset, length).Insert(offset, text);

        /// <summary>
        /// Raised with EventArgs.Empty after each whole-text replacement, with no offset or
        /// inserted and removed text. AvalonEdit's change events carry those details.
        /// </summary>
        public event EventHandler Changed;
    }
}

namespace ICSharpCode.AvalonEdit.Editing
{
    public class Caret
    {
        private readonly TextArea _textArea;

        internal Caret(TextArea textArea)
        {
            _textArea = textArea;
        }

        public int Offset
        {
            get => _textArea.CaretIndex;
            set => _textArea.CaretIndex = Math.Max(0, Math.Min(value, _textArea.Text.Length));
        }

        public int Line => _textArea.GetLineIndexFromCharacterIndex(Offset) + 1;

        public int Column => Offset - Math.Max(0, _textArea.GetCharacterIndexFromLineIndex(Line - 1)) + 1;

        public event EventHandler PositionChanged;

        internal void RaisePositionChanged() => PositionChanged?.Invoke(this, EventArgs.Empty);
    }

    public class Selection
    {
        private readonly TextArea _textArea;

        internal Selection(TextArea textArea)
        {
            _textArea = textArea;
        }

        public bool IsEmpty => _textArea.SelectionLength == 0;
    }

    public class TextArea : TextBox
    {
        private bool _updating;

        public TextArea(TextDocument document)
        {
            Document = document;
            Caret = new Caret(this);
            Selection = new Selection(this);
            TextView = new TextView(this);
            AcceptsReturn = true;
            AcceptsTab = true;
            FontFamily = new FontFamily("Consolas");
            Document.Changed += (s, e) =>
            {
                if (_updating) return;
                _updating = true;
                var caret = CaretIndex;
                Text = Document.Text;
                CaretIndex = Math.Min(caret, Text.Length);
                _updating = false;
            };
            base.TextChanged += (s, e) =>
            {
                if (_updating) return;
                _updating = true;
                Document.Text = Text;
                _updating = false;
            };
            SelectionChanged += (s, e) => Caret.RaisePositionChanged();
        }

        public TextDocument Document { get; }

        public Caret Caret { get; }

        public Selection Selection { get; }

        public TextView TextView { get; }

        public event TextCompositionEventHandler TextEntered;

        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            base.OnTextInput(e);
            TextEntered?.Invoke(this, e);
        }
    }
}

namespace ICSharpCode.AvalonEdit.Rendering
{
    public enum KnownLayer
    {
        Background,
        Selection,
        Text,
        Caret
    }

    public interface IBackgroundRenderer
    {
        KnownLayer Layer { get; }
        void Draw(TextView textView, DrawingContext drawingContext);
    }

    public class TextView
    {
        internal TextView(TextArea textArea)
        {
            TextArea = textArea;
        }

        internal TextArea TextArea { get; }

        /// <summary>
        /// Renderers added here are never drawn in this stub, since nothing calls their Draw.
        /// AvalonEdit's TextView draws them on each render.
        /// </summary>
        public IList<IBackgroundRenderer> BackgroundRenderers { get; } = new List<IBackgroundRenderer>();

        public void Redraw() => TextArea.InvalidateVisual();
    }

    public static class BackgroundGeometryBuilder
    {
        /// <summary>
        /// Yields at most one rectangle, on the line where the segment starts. AvalonEdit gives one
        /// for each visual line the segment spans.
        /// </summary>
        public static IEnumerable<Rect> GetRectsForSegment(TextView textView, Document.ISegment segment)
        {
            var textArea = textView.TextArea;
            var start = textArea.GetRectFromCharacterIndex(Math.Min(segment.Offset, textArea.Text.Length));
            var end = textArea.GetRectFromCharacterIndex(Math.Min(segment.EndOffset, textArea.Text.Length));
            if (start.IsEmpty) yield break;
            yield return new Rect(start.TopLeft, new Point(Math.Max(end.Right, start.Right), start.Bottom));
        }
    }
}

namespace ICSharpCode.AvalonEdit.CodeCompletion
{
    public interface ICompletionData
    {
        ImageSource Image { get; }
        string Text { get; }
        object Content { get; }
        object Description { get; }
        double Priority { get; }
        void Complete(TextArea textArea, Document.ISegment completionSegment, EventArgs insertionRequestEventArgs);
    }
}
