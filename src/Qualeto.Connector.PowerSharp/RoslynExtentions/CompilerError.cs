/*
 * Pairs a diagnostic's text with its span in the script source.
 */
using Microsoft.CodeAnalysis.Text;

namespace Qualeto.Connector.PowerSharp.RoslynExtentions;

public class CompilerError
{
    public string Text { get; set; }

    public TextSpan SourceSpan { get; set; }
}
