/*
 * Plugs a SharePoint upload target into the host through MEF, exported with the connector GUID and
 * API version metadata. The host passes settings in and out as an XML string through Settings,
 * which is parsed into the private settings object; that property must be set before Setup,
 * uploads, folder listing or the description are used. Upload and UploadExternal both lead to
 * UploadDocument. It works on a fresh copy of the settings, fills in sign-in details from a named
 * connection when there is one, creates an access method and hands the transfer to
 * CommonFunctions.UploadDocument with callbacks that raise LogMessageEvent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Qualeto.Connector.SharePoint.Helpers;
using Qualeto.Connector.SharePoint.Properties;
using Qualeto.Connector.SharePoint.Views;
using Qualeto.Connectors;

namespace Qualeto.Connector.SharePoint
{
    /// <summary>
    /// SharePointConnector class: uploads documents into a SharePoint library or list.
    /// </summary>
    [Export(typeof(IQualetoConnector))]
    [ExportMetadata("Guid", SharePointConstants.GUID)]
    [ExportMetadata("ApiVersion", "2.0")]
    public class SharePointConnector : SharePointConnections, IQualetoConnector, IDisposable
    {
        /// <summary>
        /// Null until Settings is assigned; the members that read it call GetSettingsXml on it.
        /// </summary>
        private SharePointSettings _settings;

        [ImportingConstructor]
        public SharePointConnector([Import("ConnectionServices")] IConnectionServices connectionServices)
            : base(connectionServices)
        {
        }

        /// <summary>
        /// Reads the file version of the assembly's file on disk.
        /// </summary>
        public string Version => FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

        /// <summary>
        /// The description that is shown to the user within the Connector Configuration window.
        /// </summary>
        public string Description => "SharePoint";

        public string Settings
        {
            get => _settings.GetSettingsXml();
            set => _settings = new SharePointSettings(value);
        }

        public string SettingsDescription
        {
            get
            {
                var settings = new SharePointSettings(_settings.GetSettingsXml());
                var properties = new List<(string, string)>
                {
                    (Resources.CONNECTION_CAPTION, settings.Connection),
                    (Resources.DESTINATION_LIBRARY_CAPTION, settings.DestinationLibraryTitle),
                    (Resources.FOLDER_CAPTION, settings.DestinationFolder),
                    (Resources.FILE_TITLE_CAPTION, settings.FileName),
                    (Resources.OVERWRITE_EXISTING_FILE, settings.Overwrite ? "Yes" : "No"),
                    (Resources.MAPPING_LIBRARY_CAPTION, settings.MappingLibraryTitle)
                };
                properties.AddRange(settings.Fields.Select(libraryField => (libraryField.Title, libraryField.Value)));
                properties.AddRange(settings.ConnectorQuestions.Select(question => (question.TagName, question.Question)));

                // Keys are padded to the longest caption so the colons line up: with keys of 10
                // and 6 characters, the shorter key gets four spaces before " : ".
                var padding = properties.Max(p => p.Item1.Length);
                var sb = new StringBuilder();
                foreach (var (key, value) in properties)
                    sb.AppendLine(key.PadRight(padding, ' ') + " : " + value);
                return sb.ToString();
            }
        }

        public string ActiveIconName => "Qualeto.Connector.SharePoint.Images.SharePointActive.ico";

        public string DisabledIconName => "Qualeto.Connector.SharePoint.Images.SharePointInactive.ico";

        public event LogMessageEventHandler LogMessageEvent;

        public void Dispose()
        {
        }

        public void SetLocale(string locale)
        {
        }

        public void StartUpload(int instance)
        {
        }

        public void EndUpload()
        {
        }

        public void InstanceAdded(int instance)
        {
        }

        public void InstanceRemoved(int instance)
        {
        }

        /// <summary>
        /// This function is called when the Setup button is clicked on the Connection configuration screen.
        /// </summary>
        public void Setup()
        {
            // The snapshot is taken first because the dialog receives the live settings object.
            var currentSettingsString = Settings;

            var setup = new SharePointSetup(ConnectionServices, _settings);
            // ShowDialog returns bool?, so both false and null count as a cancel and restore the
            // snapshot by parsing it again.
            if (setup.ShowDialog() != true)
                Settings = currentSettingsString;
        }

        public void Upload(string documentName)
        {
            // A plain upload has no name and no metadata values and uses the folder from the
            // settings.
            UploadDocument(documentName, null, null);
        }

        public void UploadExternal(string documentName, Dictionary<string, string> dvMetadataValues, string name, string folder)
        {
            UploadDocument(documentName, name, dvMetadataValues, folder);
        }

        private void UploadDocument(string documentName, string name, Dictionary<string, string> dvMetadataValues, string folder = null)
        {
            // A reparsed copy, so the folder override and connection details below apply to this
            // upload only.
            var settings = new SharePointSettings(_settings.GetSettingsXml());
            if (!string.IsNullOrEmpty(folder)) settings.DestinationFolder = folder;
            var online = false;
            // With a named connection, its run-time URL, credential and online flag replace what
            // the settings hold. Without one, the settings' own URL, user name and password are
            // used and the standard strategy is chosen.
            if (!string.IsNullOrEmpty(settings.Connection))
            {
                settings.RunTimeUrl = ConnectionServices.GetString(settings.ConnectionId, RunTimeUrlId);
                var credential = ConnectionServices.GetCredential(settings.ConnectionId, CredentialsId);
                settings.UserName = credential?.UserName;
                settings.Password = credential?.Password;
                // A missing online flag counts as false.
                online = ConnectionServices.GetBoolean(settings.ConnectionId, SpOnlineId) ?? false;
            }

            // The access method is built for the run-time URL, and the upload uses its context.
            var accessMethod = AccessMethodManager.CreateAccessMethod(settings, settings.RunTimeUrl, ConnectionServices);
            CommonFunctions.UploadDocument(settings, LogInfo, LogWarning, accessMethod.Context, documentName, null,
                online ? CommonFunctions.SharepointUploadStrategy.SharepointOnline : CommonFunctions.SharepointUploadStrategy.SharepointStandard,
                name, settings.ConnectorQuestions, dvMetadataValues);
        }

        private void Log(LogType logType, string logMessage)
        {
            // With no listener attached, the message is dropped.
            LogMessageEvent?.Invoke(this, new LogMessageEventArgs(logType, logMessage));
        }

        private void LogInfo(string logMessage)
        {
            Log(LogType.Info, logMessage);
        }

        private void LogWarning(string logMessage)
        {
            Log(LogType.Warning, logMessage);
        }

        public object GetTypes()
        {
            return new SharePointSettings(_settings.GetSettingsXml()).ConnectorQuestions;
        }

        /// <summary>The folders of the destination library, for the host's folder picker.</summary>
        public Task<object> GetFolders(string folder, string folderSource)
        {
            // Folder listing uses the design-time URL, taken from the connection when one is
            // named.
            var settings = new SharePointSettings(_settings.GetSettingsXml());
            if (!string.IsNullOrEmpty(settings.Connection))
                settings.DesignTimeUrl = ConnectionServices.GetString(settings.ConnectionId, DesignTimeUrlId);
            // ToList runs inside the task, so the top-level folders are loaded off the caller's
            // thread and handed back as a list.
            return Task.Run(() => (object)AccessMethodManager.CreateAccessMethod(settings, settings.DesignTimeUrl, ConnectionServices)
                .LoadFolders(settings.DestinationLibraryTitle).ToList());
        }

        public Task GetSubFoldersExAsync(object parentFolder, CancellationToken token)
        {
            return null;
        }
    }
}
