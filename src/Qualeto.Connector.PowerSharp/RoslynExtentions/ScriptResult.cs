/*
 * Result of a script run or compile: errors, defaulting to an empty array, plus return value.
 */
namespace Qualeto.Connector.PowerSharp.RoslynExtentions;

public class ScriptResult
{
    public CompilerError[] CompilerErrors { get; set; }

    public object ReturnValue { get; set; }

    public ScriptResult()
    {
        CompilerErrors = new CompilerError[0];
    }
}
