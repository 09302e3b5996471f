// Stand-in for the Qualeto host's plug-in API: the interfaces and plain data holders that the
// connectors are compiled against. The host program itself is played by examples/ConnectorHost and the tests.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Qualeto.Connector
{
    public class ConnectorException : Exception
    {
        public ConnectorException(string message) : base(message) { }
        public ConnectorException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>A connection's credential property, as the host stores it.</summary>
    public class Credential
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
    }

    /// <summary>The host's named connections, handed to a connector as the MEF export "ConnectionServices".</summary>
    public interface IConnectionServices
    {
        void RegisterCaller(object caller);
        IReadOnlyDictionary<string, string> GetConnections();
        string GetString(string connectionId, string propertyName);
        bool? GetBoolean(string connectionId, string propertyName);
        Credential GetCredential(string connectionId, string propertyName);
        bool GetOAuth2Enabled(string connectionId, string propertyName);
        string GetOAuth2AccessToken(string connectionId, string propertyName, bool refresh);
    }

}

namespace Qualeto.Connectors
{
    public enum LogType
    {
        Detailed,
        Debug,
        Info,
        Information,
        Warning,
        Error
    }

    public class LogMessageEventArgs : EventArgs
    {
        public LogMessageEventArgs(LogType logType, string message)
        {
            LogType = logType;
            Message = message;
        }

        public LogType LogType { get; }
        public string Message { get; }
    }

    public delegate void LogMessageEventHandler(object sender, LogMessageEventArgs e);

    public interface IQualetoConnector : IDisposable
    {
        string Version { get; }
        string Description { get; }
        string SettingsDescription { get; }
        string Settings { get; set; }
        string ActiveIconName { get; }
        string DisabledIconName { get; }
        event LogMessageEventHandler LogMessageEvent;
        void Setup();
        void SetLocale(string locale);
        void StartUpload(int instance);
        void Upload(string documentName);
        void UploadExternal(string documentName, Dictionary<string, string> dvMetadataValues, string name, string folder);
        void EndUpload();
        void InstanceAdded(int instance);
        void InstanceRemoved(int instance);
        object GetTypes();
        Task<object> GetFolders(string folder, string folderSource);
        Task GetSubFoldersExAsync(object parentFolder, CancellationToken token);
    }

    /// <summary>A connector whose files travel with an exported configuration.</summary>
    public interface IQualetoImportExportConnector : IQualetoConnector
    {
        /// <summary>The files to carry, as name|path pairs joined by '|'.</summary>
        string Export();
        void Import(int order, string exportedFiles, string destinationDirectory);
    }
}

namespace Qualeto.Connector.Connections
{
    using Qualeto.Types.Connections;

    public interface IQualetoConnections
    {
        IReadOnlyCollection<IPropertyDefinition> ConnectionPropertyDefinitions { get; }
    }
}
