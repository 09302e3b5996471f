/*
 * Wraps one CancellationToken in a settable property, defaulting to CancellationToken.None.
 */
using System.Threading;

namespace Qualeto.Connector.PowerSharp.RoslynExtentions;

public class Globals
{
    public CancellationToken GlobalCancellationToken { get; set; }
}
