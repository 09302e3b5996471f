using System;

namespace Qualeto.Connector.PowerSharp.Exceptions
{
    /// <summary>
    /// A script that failed: the host receives it from Upload and UploadExternal.
    /// </summary>
    public class PowerSharpException : ConnectorException
    {
        /// <summary>
        /// Message becomes the text reported to the host when a script fails.
        /// </summary>
        public PowerSharpException(string message) : base(message)
        {
        }

        public PowerSharpException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
