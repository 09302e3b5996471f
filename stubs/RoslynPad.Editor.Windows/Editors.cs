// Stand-in for RoslynPad.Editor: CodeTextEditor is a plain code editor, RoslynCodeEditor one whose
// text is a document of a RoslynHost.
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using Microsoft.CodeAnalysis;
using RoslynPad.Roslyn;

namespace RoslynPad.Editor
{
    public interface IClassificationHighlightColors
    {
        Brush DefaultBrush { get; }
    }

    public class ClassificationHighlightColors : IClassificationHighlightColors
    {
        public Brush DefaultBrush => Brushes.Black;
    }

    public class CodeTextEditor : TextEditor
    {
    }

    public class RoslynCodeEditor : CodeTextEditor
    {
        public DocumentId Initialize(IRoslynHost roslynHost, IClassificationHighlightColors highlightColors,
            string workingDirectory, string documentText)
        {
            Foreground = highlightColors.DefaultBrush;
            Text = documentText;
            return roslynHost.AddDocument(documentText);
        }
    }
}
