/*
 * Fixed values shared by the connector: its export id, the passphrase given to the settings base
 * class, the taxonomy column type name and the refused file extensions.
 */
namespace Qualeto.Connector.SharePoint.Helpers
{
    public static class SharePointConstants
    {
        public const string GUID = "{6D3C0A5E-2F47-4C1B-9E8A-5B2D7F14C3A9}";
        public const string ConnectionPassphrase = "<CONNECTION_PASSPHRASE>";
        public const string TaxonomyFieldTypeString = "TaxonomyFieldType";

        /// <summary>File name endings that SharePoint refuses to store.</summary>
        public static readonly string[] InvalidSharepointFileExtensions = { ".ashx", ".asmx", ".json", ".soap", ".svc", ".xamlx" };
    }
}
