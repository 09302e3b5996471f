/*
 * Carries the outcome of one PowerShell run: error flag and last message.
 */
namespace Qualeto.Connector.PowerSharp.PowerShellExtentions;

public class PowerShellResult
{
    public bool isError { get; set; }
    public string outputMessage { get; set; }
}
