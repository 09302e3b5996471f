/*
 * Shared identifier and fixed labels, including the GUID in the export metadata.
 */
namespace Qualeto.Connector.PowerSharp
{
    public class PowerSharpConstants
    {
        public const string ConnectorGuid = "{11111111-2222-3333-4444-555555555551}";
        public const string PowerShell = "PowerShell";
        public const string Connector = "Connector";
    }
}
