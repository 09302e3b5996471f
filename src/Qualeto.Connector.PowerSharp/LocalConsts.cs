/*
 * Holds the connector identifier that names the import subfolder.
 */
namespace Qualeto.Connector.PowerSharp
{
    public class LocalConsts
    {
        public const string ConnectorGuid = "{11111111-2222-3333-4444-555555555551}";
    }
}
