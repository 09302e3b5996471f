/*
 * Exception whose message is built from a resource template filled with the expected and found
 * settings versions.
 */
using Qualeto.Connector.GoogleDrive.Properties;

namespace Qualeto.Connector.GoogleDrive.Helpers
{
    public class GoogleDriveSettingsVersionException: GoogleDriveException
    {
        public GoogleDriveSettingsVersionException(string expectedVersion, string foundVersion) : 
            base(string.Format(Resources.SETTINGS_VERSION_ERROR, expectedVersion, foundVersion))
        {
        }

    }
}
