/*
 * Exception for a Google Drive connection that timed out; it carries no custom message.
 */
namespace Qualeto.Connector.GoogleDrive.Helpers
{
    public class ConnectionTimeoutException : GoogleDriveException
    {
        public ConnectionTimeoutException()
        {
            
        }
    }
}
