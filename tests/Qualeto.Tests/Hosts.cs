/*
 * Builds the host's ConnectionServices from connection text through a temporary file, which is
 * deleted as soon as construction ends, even on failure. The services must therefore read the file
 * inside their constructor.
 */
using System.IO;
using ConnectorHost;

namespace Qualeto.Tests
{
    /// <summary>The host's connections, written to the file the example host reads.</summary>
    internal static class Hosts
    {
        public static ConnectionServices Connections(string text)
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            try
            {
                return new ConnectionServices(path);
            }
            finally
            {
                File.Delete(path);
            }
        }

        public static ConnectionServices NoConnections() => Connections("");
    }
}
