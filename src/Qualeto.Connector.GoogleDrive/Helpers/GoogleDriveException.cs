/*
 * An exception type holding nothing beyond the message passed to Exception.
 */
using System;

namespace Qualeto.Connector.GoogleDrive.Helpers
{
    public class GoogleDriveException : Exception
    {
        public GoogleDriveException()
        {
        }

        public GoogleDriveException(string message) : base(message)
        {
        }
    }
}
