/*
 * Exception for a refused Google Drive call; it carries no custom message.
 */
namespace Qualeto.Connector.GoogleDrive.Helpers
{
    public class AccessDeniedException: GoogleDriveException
    {
        public AccessDeniedException()
        {
            
        }
    }
}
