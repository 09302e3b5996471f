/*
 * Uploads one local document into a Google Drive folder for a host that loads the connector
 * through its MEF export. The base class registers each instance with the connection services and
 * offers one OAuth2 connection property. The connector keeps its settings as XML, opens the setup
 * dialog, and on upload connects, resolves the folder and sub-folder, looks for a file of the
 * target name, then uploads or overwrites it. Sub-folder and title may hold bracketed tags, filled
 * from the host's metadata values first and from question defaults second. Progress goes out
 * through LogMessageEvent, and every upload failure reaches the caller as a ConnectorException.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Qualeto.Connector.Connections;
using Qualeto.Connector.GoogleDrive.Helpers;
using Qualeto.Connector.GoogleDrive.Model;
using Qualeto.Connector.GoogleDrive.Properties;
using Qualeto.Connector.GoogleDrive.View;
using Qualeto.Connectors;
using Qualeto.Question.Models;
using Qualeto.Types.Connections;

namespace Qualeto.Connector.GoogleDrive
{
    public abstract class GoogleDriveConnection : IQualetoConnections
    {
        public const string OAuth2Id = "OAuth2";

        protected GoogleDriveConnection(IConnectionServices connectionServices)
        {
            // A null services object fails at construction rather than at the first upload;
            // registration happens right after, so each connector instance is known to the
            // services from the start.
            ConnectionServices = connectionServices ?? throw new ArgumentNullException(nameof(connectionServices));
            ConnectionServices.RegisterCaller(this);
        }

        protected IConnectionServices ConnectionServices { get; }

        /// <summary>
        /// A new read-only list is built on each read, holding the one OAuth2 property definition
        /// with its fixed Guid, the OAuth2Id name and resource texts.
        /// </summary>
        public IReadOnlyCollection<IPropertyDefinition> ConnectionPropertyDefinitions => new ReadOnlyCollection<IPropertyDefinition>(
            new List<IPropertyDefinition>
            {
                new OAuth2PropertyDefinition(new Guid("{0E4C8A7B-6D21-4F3A-9B58-C7E2D1A4F690}"), OAuth2Id,
                    Resources.OAUTH2_PARAMETERS, Resources.OAUTH2_DESCRIPTION)
            });
    }

    /// <summary>
    /// GoogleDriveConnector class: uploads documents into a Google Drive folder.
    /// </summary>
    [Export(typeof(IQualetoConnector))]
    [ExportMetadata("Guid", "{4B1F6E2A-93C8-4D57-A0E6-2F8C5B7D9E13}")]
    [ExportMetadata("ApiVersion", "2.0")]
    public class GoogleDriveConnector : GoogleDriveConnection, IQualetoConnector, IDisposable
    {
        private GoogleDriveConnectorSettings _settings;

        [ImportingConstructor]
        public GoogleDriveConnector([Import("ConnectionServices")] IConnectionServices connectionServices)
            : base(connectionServices)
        {
        }

        /// <summary>
        /// Read from the file version of the assembly file this code is running from.
        /// </summary>
        public string Version => FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

        public string Description => "Google Drive";

        /// <summary>
        /// Settings live as XML: setting parses the string into a new settings object, and getting
        /// writes the current object back out. The setter has to run first, because this getter and
        /// every member that reads _settings needs it.
        /// </summary>
        public string Settings
        {
            get => _settings.GetSettingsXml();
            set => _settings = new GoogleDriveConnectorSettings(value, false);
        }

        public string SettingsDescription
        {
            get
            {
                // The connection id is shown by its name; when the id is null or not among the
                // known connections, the name column stays empty.
                var connections = ConnectionServices.GetConnections();
                var properties = new List<(string, string)>
                {
                    (Resources.DOCUMENT_CONNECTION_NAME_CAPTION, _settings.ConnectionId != null && connections.ContainsKey(_settings.ConnectionId) ? connections[_settings.ConnectionId] : ""),
                    (Resources.FOLDER_CAPTION, _settings.FolderDisplay),
                    (Resources.SUB_FOLDER_CAPTION, _settings.SubFolder),
                    (Resources.DOCUMENT_TITLE_CAPTION, _settings.Title),
                    (Resources.OVERWRITE_IF_EXISTS, _settings.OverwriteIfExists ? "Yes" : "No")
                };
                // Every caption, and every question tag below, is padded to the longest caption.
                // With captions of 6 and 10 characters, "Folder" becomes "Folder    " and each
                // line reads "Folder     : value". PadRight never cuts, so a tag longer than that
                // width just pushes its colon to the right.
                var padding = properties.Max(p => p.Item1.Length);
                var sb = new StringBuilder();
                foreach (var (key, value) in properties)
                    sb.AppendLine(key.PadRight(padding, ' ') + " : " + value);
                // Without questions the text ends after the settings lines; otherwise a blank
                // line, a heading and one "tag : question" line per question follow.
                if (!_settings.ConnectorQuestions.Any()) return sb.ToString();
                sb.AppendLine("");
                sb.AppendLine(Resources.QUESTIONS_TITLE_CAPTION);
                foreach (var question in _settings.ConnectorQuestions)
                    sb.AppendLine(question.TagName.PadRight(padding, ' ') + " : " + question.Question);
                return sb.ToString();
            }
        }

        public string ActiveIconName => "Qualeto.Connector.GoogleDrive.Images.GoogleDriveActive.ico";

        public string DisabledIconName => "Qualeto.Connector.GoogleDrive.Images.GoogleDriveInactive.ico";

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
            // The XML is taken before the dialog opens. Unless the dialog returns true, whatever
            // it changed on _settings is replaced by a settings object rebuilt from that saved
            // XML.
            var currentSettingsString = Settings;

            var setup = new SetupView(ConnectionServices, _settings);
            if (setup.ShowDialog() != true)
                Settings = currentSettingsString;
        }

        public void Upload(string documentName)
        {
            // With an empty metadata dictionary, tags in the sub-folder and title can only be
            // filled from question default values.
            UploadDocument(documentName, new Dictionary<string, string>());
        }

        public void UploadExternal(string documentName, Dictionary<string, string> dvMetadataValues, string name, string folder)
        {
            // The host's metadata values go to the tag replacement, where they take priority over
            // question defaults.
            UploadDocument(documentName, dvMetadataValues);
        }

        private void UploadDocument(string documentName, Dictionary<string, string> dvMetadataValues)
        {
            // The upload works on its own settings object built from the current XML, so later
            // changes to _settings do not reach a running upload.
            var settings = new GoogleDriveConnectorSettings(_settings.GetSettingsXml(), true);
            // A missing file is reported before any connection is made. This throw sits outside
            // the try, so it is not wrapped in UPLOAD_FAILED.
            if (!File.Exists(documentName))
                throw new ConnectorException(string.Format(Resources.MISSING_DOCUMENT, documentName));
            try
            {
                LogInfo(Resources.CONNECTING_TO_GOOGLE);
                using (var drive = new GoogleDrive(ConnectionServices, settings))
                {
                    // The async drive calls are waited on synchronously, so the caller's thread
                    // blocks for the whole upload. GetResult rethrows the original exception, not
                    // an AggregateException, so the catches below see the real type.
                    drive.ConnectAsync().GetAwaiter().GetResult();

                    // A null sub-folder becomes an empty string, so with no sub-folder the folder
                    // lookup gets "" and the log shows only the folder's display text.
                    var subFolder = ParseExpression(settings.SubFolder ?? "", settings.ConnectorQuestions, dvMetadataValues);
                    LogInfo(string.Format(Resources.GETTING_FOLDER, (settings.FolderDisplay ?? "") + subFolder));
                    var folderId = drive.GetFolderIdAsync(settings.DriveId, settings.FolderId, subFolder).GetAwaiter().GetResult();

                    var name = ParseExpression(settings.Title ?? "", settings.ConnectorQuestions, dvMetadataValues);
                    // A title that is blank after tag replacement falls back to the document's own
                    // file name. For example, a title "[Name]" whose metadata value is "" becomes
                    // the document's file name.
                    if (string.IsNullOrWhiteSpace(name)) name = Path.GetFileName(documentName);
                    LogInfo(string.Format(Resources.CHECKING_IF_FILE_EXISTS, name));
                    // A null result means no file of that name exists in the folder. A non-null id
                    // is passed to UploadAsync, which is the overwrite path.
                    var existingFileId = drive.FindFileAsync(settings.DriveId, folderId, name).GetAwaiter().GetResult();
                    if (existingFileId != null)
                    {
                        // The warning is logged here, before the throw, because the
                        // ConnectorException catch below rethrows it without logging again.
                        if (!settings.OverwriteIfExists)
                        {
                            LogWarning(string.Format(Resources.FILE_EXISTS, name));
                            throw new ConnectorException(string.Format(Resources.FILE_NAME_EXISTS, name));
                        }
                        LogInfo(string.Format(Resources.FILE_EXISTS_OVERWRITE, name));
                    }

                    LogInfo(string.Format(Resources.UPLOADING_DOCUMENT, name));
                    // existingFileId is null for a new file, or the found id when overwriting is
                    // allowed.
                    drive.UploadAsync(folderId, name, documentName, existingFileId).GetAwaiter().GetResult();
                    LogInfo(Resources.UPLOAD_SUCCESSFUL);
                }
            }
            catch (ConnectorException)
            {
                // Connector exceptions already carry a user message, so they pass through
                // unchanged instead of being wrapped a second time.
                throw;
            }
            catch (Exception exception)
            {
                // Any other failure, from connecting, folder lookup, search or upload, is logged
                // as a warning and wrapped with the original exception kept as the inner
                // exception.
                var message = string.Format(Resources.UPLOAD_FAILED, CommonFunctions.GetExceptionMessage(exception));
                LogWarning(message);
                throw new ConnectorException(message, exception);
            }
        }

        /// <summary>
        /// Each "[tag]" found in the target is replaced by the metadata value for that tag or,
        /// failing that, by the default of the question with that TagName. Tags matching neither
        /// stay as written. With target "Scans/[Dept]", Dept="Sales" in the metadata and a question
        /// Dept defaulting to "Misc", the result is "Scans/Sales".
        /// </summary>
        private static string ParseExpression(string target, List<ConnectorQuestion> questions, Dictionary<string, string> dvMetadataValues)
        {
            // The pattern takes a bracket, then any run of non-] characters, then a closing
            // bracket. The matches come from the original string, and Replace swaps every
            // occurrence of the whole match text, so a tag used twice is filled in both places.
            foreach (Match match in Regex.Matches(target, @"\[([^]]*)\]"))
            {
                var tagName = match.Groups[1].Value;
                if (dvMetadataValues.ContainsKey(tagName))
                    target = target.Replace(match.Value, dvMetadataValues[tagName]);
                else if (questions.Find(x => x.TagName == tagName) is ConnectorQuestion question)
                    target = target.Replace(match.Value, question.DefaultValue);
            }
            return target;
        }

        private void Log(LogType logType, string logMessage)
        {
            // With no subscribers the event is null and the message is dropped.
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
            // The questions come from a new settings object parsed from the current XML, not from
            // _settings' own list.
            return new GoogleDriveConnectorSettings(_settings.GetSettingsXml(), false).ConnectorQuestions;
        }

        public Task<object> GetFolders(string folder, string folderSource)
        {
            return null;
        }

        public Task GetSubFoldersExAsync(object parentFolder, CancellationToken token)
        {
            return null;
        }
    }
}
