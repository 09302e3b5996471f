/*
 * Runs a user-configured script for each uploaded document. The host stores the configuration as
 * an XML string in Settings, and every operation rebuilds a PowerSharpConnectorSettings from that
 * string. Upload and UploadExternal load the script from its file or the inline text and fill the
 * static ScriptMetadataConnector and ScriptMetadata fields with the document, metadata, questions,
 * logger and tag parser. They then run the script through the C# or the PowerShell engine. Script
 * messages reach the host through LogMessageEvent, and a failure becomes a PowerSharpException.
 * Export and Import move the script file and external assemblies as a pipe-separated list of name
 * and path pairs.
 */
using Qualeto.Connector.PowerSharp.Exceptions;
using Qualeto.Connector.PowerSharp.PowerSharpHelpers;
using Qualeto.Connector.PowerSharp.Properties;
using Qualeto.Connector.PowerSharp.RoslynExtentions;
using Qualeto.Connector.PowerSharp.Views;
using Qualeto.Connectors;
using Qualeto.Question.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Qualeto.Connector.PowerSharp.PowerShellExtentions;

namespace Qualeto.Connector.PowerSharp
{
    /// <summary>
    /// MEF discovers the class through this export and its Guid and ApiVersion metadata.
    /// </summary>
    [Export(typeof(IQualetoConnector))]
    [ExportMetadata("Guid", PowerSharpConstants.ConnectorGuid)]
    [ExportMetadata("ApiVersion", "2.0")]
    public class PowerSharpConnector : IQualetoImportExportConnector
    {
        /// <summary>
        /// Parsed form of the last value assigned to Settings; the public members read it back only
        /// as XML and parse a fresh copy.
        /// </summary>
        private PowerSharpConnectorSettings _settings;
        /// <summary>
        /// Captured only on the PowerShell path, so that PsLogger can post non-error messages back
        /// to the calling thread's context.
        /// </summary>
        private SynchronizationContext _originalContext;

        /// <summary>
        /// Icon used by the connector
        /// </summary>
        public string ActiveIconName => "Qualeto.Connector.PowerSharp.PowerSharpActive.ico";

        /// <summary>
        /// Inactive Icon
        /// </summary>
        public string DisabledIconName => "Qualeto.Connector.PowerSharp.PowerSharpInactive.ico";

        /// <summary>
        /// Connector Name
        /// </summary>
        public string Description => "PowerSharp";

        /// <summary>
        /// Settings used when configuring this connector.
        /// </summary>
        public string Settings { get => _settings.GetSettingsXml();
            // Assigning replaces the whole settings object, so edits to a copy persist only when
            // its XML is assigned back here.
            set => _settings = new PowerSharpConnectorSettings(value); }

        /// <summary>
        /// Summary of the settings to be displayed in the instance grid
        /// </summary>
        public string SettingsDescription
        {
            get
            {
                // Keys are padded to width 4 by FormatSetting; the script line shows the inline
                // script text, or the file path when that text is null.
                var settings = new PowerSharpConnectorSettings(Settings);
                var result = new StringBuilder();
                result.AppendLine(FormatSetting(4, Resources.SCRIPT_NAME, settings.PowerSharpScript ?? settings.ScriptFilePath));
                result.AppendLine(FormatSetting(4, Resources.SCRIPT_TYPE, settings.ScriptType));
                foreach (var v in settings.FrameworkReferences)
                {
                    result.AppendLine(FormatSetting(4, Resources.ASSEMBLY_REFERENCE, v));
                }
                foreach (var v in settings.ExternalReferences)
                {
                    result.AppendLine(FormatSetting(4, Resources.EXTERNAL_ASSEMBLY, v));
                }

                // Without questions the description ends after the reference lines; otherwise each
                // question adds a line of the form "TagName : Question".
                if (settings.ConnectorQuestions.Any() == false) return result.ToString();
                {
                    foreach (var question in settings.ConnectorQuestions)
                    {
                        result.AppendLine(FormatSetting(4, question.TagName, question.Question));
                    }
                }
                return result.ToString();
            }
        }

        /// <summary>
        /// Pads the key with spaces to maxLength and leaves longer keys unchanged, e.g. (4, "Tag",
        /// "x") gives "Tag  : x".
        /// </summary>
        private static string FormatSetting(int maxLength, string key, string value)
        {
            return key.PadRight(maxLength, ' ') + " : " + value;
        }

        /// <summary>
        /// Connector Version
        /// </summary>
        public string Version
        {
            get
            {
                // Reports the file version resource of the assembly file this code was loaded
                // from.
                var fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                return fvi.FileVersion;
            }
        }

        public event LogMessageEventHandler LogMessageEvent;

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// End of upload
        /// </summary>
        public void EndUpload()
        {
            // Do Nothing
        }

        /// <summary>
        /// When instance added
        /// </summary>
        /// <param name="instance"></param>
        public void InstanceAdded(int instance)
        {
        }

        public void InstanceRemoved(int instance)
        {
        }

        /// <summary>
        /// Set up the locale
        /// </summary>
        /// <param name="locale"></param>
        public void SetLocale(string locale)
        {
            // Do Nothing
        }

        /// <summary>
        /// User custom settings
        /// </summary>
        public void Setup()
        {
            // The dialog edits this object, and its XML is written back to Settings only when the
            // dialog is not cancelled.
            var connectorSettings = new PowerSharpConnectorSettings(Settings);
            var form = new PowerSharpSetup(connectorSettings);
            try
            {
                var dialog = form.ShowDialog();
                // ShowDialog returns a nullable bool: false discards the edits, while true or null
                // saves them.
                if (dialog != null && !dialog.Value) return;
                Settings = connectorSettings.GetSettingsXml();
            }
            catch (TaskCanceledException)
            {
                // On a cancelled task the first form is flagged and closed, and a second form over
                // the same settings object is shown once; a cancellation in that second form
                // propagates to the caller.
                form.TaskCancelError = true;
                form.Close();
                var formRetry = new PowerSharpSetup(connectorSettings);
                var dialogRetry = formRetry.ShowDialog();

                if (dialogRetry != null && !dialogRetry.Value) return;
                Settings = connectorSettings.GetSettingsXml();
            }
        }

        /// <summary>
        /// When starting the upload
        /// </summary>
        /// <param name="instance"></param>
        public void StartUpload(int instance)
        {
        }
        /// <summary>
        /// A path that is set and points to an existing file wins over the inline script. An empty
        /// result from either source throws, so no upload runs without a script.
        /// </summary>
        private static string GetScript(PowerSharpConnectorSettings connectorSettings)
        {
            string scriptToExecute;
            if (string.IsNullOrEmpty(connectorSettings.ScriptFilePath) == false && File.Exists(connectorSettings.ScriptFilePath))
            {
                scriptToExecute = File.ReadAllText(connectorSettings.ScriptFilePath);
            }
            else
            {
                scriptToExecute = connectorSettings.PowerSharpScript;
            }
            if (string.IsNullOrWhiteSpace(scriptToExecute))
            {
                throw new PowerSharpException(Resources.SCRIPT_CANNOT_NULL);
            }
            return scriptToExecute;
        }
        /// <summary>
        /// An Error entry throws, which aborts the running script and reaches the caller's catch
        /// block. Every other level becomes a host log event, and unknown levels are logged as
        /// Information.
        /// </summary>
        private void ScriptLogger(Models.LogType logType, string message)
        {
            switch (logType)
            {
                case Models.LogType.Error:
                    throw new PowerSharpException(message);
                case Models.LogType.Debug:
                    DoLogMessage(this, new LogMessageEventArgs(LogType.Debug, message));
                    break;
                case Models.LogType.Info:
                    DoLogMessage(this, new LogMessageEventArgs(LogType.Information, message));
                    break;
                case Models.LogType.Warning:
                    DoLogMessage(this, new LogMessageEventArgs(LogType.Warning, message));
                    break;
                default:
                    DoLogMessage(this, new LogMessageEventArgs(LogType.Information, message));
                    break;
            }
        }
        /// <summary>
        /// Unpacks the tuple that PsLogger posts through the synchronization context.
        /// </summary>
        private void ScriptLoggerPs(object state)
        {
            var (logType, message) = (Tuple<Models.LogType, string>)state;
            ScriptLogger(logType, message);
        }
        /// <summary>
        /// Non-error messages are posted asynchronously when a context was captured. Errors always
        /// run inline so that their exception is thrown on the script's own thread and stops it.
        /// </summary>
        private void PsLogger(Models.LogType logType, string message)
        {
            if (_originalContext != null && logType != Models.LogType.Error)
            {
                _originalContext?.Post(ScriptLoggerPs, new Tuple<Models.LogType, string>(logType, message));
            }
            else
            {
                ScriptLogger(logType, message);
            }
        }
        /// <summary>
        /// Takes the text inside the first pair of square brackets after removing newlines, e.g.
        /// "[Matter]" gives "Matter". A value supplied in dvMetadataValues for that key wins.
        /// Otherwise the default of the last question with that tag is used, and the result is an
        /// empty string when nothing matches or the tag has no brackets.
        /// </summary>
        private string ScriptParser(string tagName, List<ConnectorQuestion> questionList, Dictionary<string, string> dvMetadataValues = null)
        {
            var matchTagName = Regex.Match(tagName.Replace(Environment.NewLine, ""), @"\[([^]]*)\]").Groups[1].ToString();
            string getValue = "";
            if (dvMetadataValues != null && dvMetadataValues.ContainsKey(matchTagName))
            {
                getValue = dvMetadataValues[matchTagName];
            }
            else
            {
                foreach (var question in questionList.Where(x => x.TagName == matchTagName))
                {
                    getValue = question.DefaultValue;
                }
            }

            return getValue;
        }
        /// <summary>
        /// Empty document names are ignored. The static script context is set before execution:
        /// DVmetadataValues is cleared, so ScriptParser falls back to the question defaults.
        /// </summary>
        public void Upload(string documentName)
        {
            if (string.IsNullOrEmpty(documentName))
            {
                return;
            }
            ScriptMetadataConnector.DocumentName = documentName;
            ScriptMetadataConnector.DVmetadataValues = null;
            var connectorSettings = new PowerSharpConnectorSettings(Settings);
            var script = GetScript(connectorSettings);
            ScriptMetadataConnector.QuestionList = connectorSettings.ConnectorQuestions;
            try
            {
                // Any ScriptType other than "C#", compared without regard to case, runs as
                // PowerShell.
                if (string.Compare(connectorSettings.ScriptType, "C#", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    ScriptMetadata.Logger = ScriptLogger;
                    ScriptMetadata.Parser = ScriptParser;
                    ExecuteCSharpScript(connectorSettings, script);
                }
                else
                {
                    ScriptMetadata.Logger = PsLogger;
                    ScriptMetadata.Parser = ScriptParser;
                    // Captured here so that PsLogger can post back to the thread that started the
                    // upload.
                    _originalContext = SynchronizationContext.Current;
                    ExecutePowerShellScript(connectorSettings, script);
                }
                LogInfo(Resources.SCRIPT_EXECUTED_COMPLETE);
            }
            catch (Exception ex)
            {
                // Every failure, including a PowerSharpException from the script logger, is
                // wrapped again. The inner exception's message is preferred, since engine errors
                // often carry the useful text there.
                if(ex.InnerException != null)
                {
                    throw new PowerSharpException(ex.InnerException.Message, ex);
                }
                else
                {
                    throw new PowerSharpException(ex.Message, ex);
                }
            }
        }
        /// <summary>
        /// Both reference lists are passed to the engine before execution. The asynchronous call is
        /// blocked on until it finishes.
        /// </summary>
        private void ExecuteCSharpScript(PowerSharpConnectorSettings connectorSettings, string script)
        {
            var scriptEngine = new ScriptingEngine();
            if (connectorSettings.FrameworkReferences.Any())
            {
                scriptEngine.AddReference(connectorSettings.FrameworkReferences);
            }
            if (connectorSettings.ExternalReferences.Any())
            {
                scriptEngine.AddReference(connectorSettings.ExternalReferences);
            }
            // The script sees a Globals instance whose token is CancellationToken.None.
            var resultsScript = scriptEngine.ExecuteAsync(script, new Globals { GlobalCancellationToken = CancellationToken.None }, typeof(Globals), CancellationToken.None).GetAwaiter().GetResult();
            // A non-null return value is logged as its ToString text. Otherwise the first compiler
            // error throws; with no return value and no errors, nothing is logged here.
            if (resultsScript.ReturnValue != null)
            {
                LogInfo(resultsScript.ReturnValue.ToString());
            }
            else
            {
                resultsScript.CompilerErrors.ToList().ForEach(x => throw new PowerSharpException(x.Text + ". \n"));
            }
        }
        /// <summary>
        /// Both reference lists are registered with the PowerShell engine before running the
        /// script.
        /// </summary>
        private void ExecutePowerShellScript(PowerSharpConnectorSettings connectorSettings, string script)
        {
            var psEngine = new PowerShellEngine();
            if (connectorSettings.FrameworkReferences.Any())
            {
                psEngine.RegisterAssembly(connectorSettings.FrameworkReferences);
            }
            if (connectorSettings.ExternalReferences.Any())
            {
                psEngine.RegisterAssembly(connectorSettings.ExternalReferences);
            }
            var resultsScript = psEngine.Execute(script);
            // An empty output message logs nothing and throws nothing, even when isError is set.
            if(string.IsNullOrEmpty(resultsScript.outputMessage) == false && resultsScript.isError == false)
            {
                LogInfo(resultsScript.outputMessage);
            }
            else if(string.IsNullOrEmpty(resultsScript.outputMessage) == false && resultsScript.isError == true)
            {
                throw new PowerSharpException(resultsScript.outputMessage + ". \n");
            }
        }
        private void LogInfo(string message)
        {
            DoLogMessage(this, new LogMessageEventArgs(LogType.Information, message));
        }
        private void DoLogMessage(object sender, LogMessageEventArgs args)
        {
            LogMessageEvent?.Invoke(sender, args);
        }
        /// <summary>
        /// Returns null when there is no external reference and no script path. Otherwise it
        /// returns pairs of file name and full path joined by '|', e.g. one assembly and one script
        /// give "x.dll|&lt;dll path&gt;|run.ps1|&lt;script path&gt;".
        /// </summary>
        public string Export()
        {
            var connectorSettings = new PowerSharpConnectorSettings(Settings);
            if (connectorSettings.ExternalReferences.Count == 0 && string.IsNullOrEmpty(connectorSettings.ScriptFilePath))
            {
                return null;
            }
            var allFileNames = "";
            if (connectorSettings.ExternalReferences.Any())
            {
                // The Aggregate seed is empty, so the result starts with '|'; the trim at the end
                // removes it.
                allFileNames = connectorSettings.ExternalReferences?.Where(x => !string.IsNullOrEmpty(x)).Select(x => Path.GetFileName(x) + '|' + x).Aggregate("", (fl, next) => fl + '|' + next);
            }
            // The script pair is added only when the file still exists on this machine.
            if (File.Exists(connectorSettings.ScriptFilePath))
            {
                allFileNames += '|' + Path.GetFileName(connectorSettings.ScriptFilePath) + '|' + connectorSettings.ScriptFilePath;
            }
            return allFileNames.Trim('|');
        }
        /// <summary>
        /// Expects the output of Export. Each file is copied into a subfolder of
        /// destinationDirectory named by the connector identifier, and the settings are then
        /// pointed at the copies.
        /// </summary>
        public void Import(int order, string exportedFiles, string destinationDirectory)
        {
            if (string.IsNullOrWhiteSpace(exportedFiles))
            {
                return;
            }

            var dest = Path.Combine(destinationDirectory, LocalConsts.ConnectorGuid);
            if (Directory.Exists(dest) == false)
            {
                Directory.CreateDirectory(dest);
            }

            var files = exportedFiles.Split('|');
            // The list must split into name and path pairs, so an odd count throws before any file
            // is copied.
            if (files.Length % 2 != 0)
            {
                throw new Exception(Resources.EXPORTED_FILES_NAME_NO_MATCH);
            }

            var assemblyPath = string.Empty;
            var scriptPathReferences = string.Empty;
            for (var i = 0; i < files.Length; i += 2)
            {
                var fileName = GetUniqueFileName(dest, files[i]);
                var path = files[i + 1];
                var newPath = Path.Combine(dest, fileName);
                if (File.Exists(newPath))
                {
                    File.Delete(newPath);
                }
                File.Copy(path, newPath);

                // The extension test is exact, so only files ending in lowercase ".dll" count as
                // assemblies. Any other file is appended to the script path.
                if (Path.GetExtension(path) == ".dll")
                    assemblyPath = assemblyPath + newPath + ";";
                else
                    scriptPathReferences += newPath;
            }

            var connectorSettings = new PowerSharpConnectorSettings(Settings);
            if (string.IsNullOrEmpty(scriptPathReferences) == false)
                connectorSettings.ScriptFilePath = scriptPathReferences;
            if (string.IsNullOrEmpty(assemblyPath) == false)
            {
                // Imported assemblies replace the existing external references as a whole; the
                // framework references are kept.
                var assemblies = assemblyPath.TrimEnd(';').Split(';');
                connectorSettings.ExternalReferences.Clear();
                foreach (var item in assemblies)
                {
                    connectorSettings.ExternalReferences.Add(item);
                }
            }
            Settings = connectorSettings.GetSettingsXml();
        }
        /// <summary>
        /// Appends a counter until the name is not yet present among the files with the same
        /// extension in the folder, e.g. "lib.dll", then "lib (1).dll", then "lib (2).dll".
        /// </summary>
        private static string GetUniqueFileName(string destinationDirectory, string file)
        {
            var extension = Path.GetExtension(file);
            var files = Directory.GetFiles(destinationDirectory, "*" + extension).Select(Path.GetFileName).ToList();

            var i = 1;
            var name = Path.GetFileNameWithoutExtension(file);
            while (files.Contains(file))
            {
                file = string.Format("{0} ({1}){2}", name, i++, extension);
            }
            return Path.GetFileName(file);
        }
        /// <summary>
        /// Gives the host the configured questions.
        /// </summary>
        public object GetTypes()
        {
            var connectorSettings = new PowerSharpConnectorSettings(Settings);
            return connectorSettings.ConnectorQuestions;
        }
        public Task<object> GetFolders(string folder, string folderSource)
        {
            return null;
        }
        public Task GetSubFoldersExAsync(object parentFolder, CancellationToken token)
        {
            return null;
        }
        /// <summary>
        /// Works like Upload, but passes the caller's metadata so that ScriptParser returns those
        /// values before the question defaults. Wrapped error messages here also end with a
        /// newline.
        /// </summary>
        public void UploadExternal(string documentName, Dictionary<string, string> dvMetadataValues, string name, string folder)
        {
            if (string.IsNullOrEmpty(documentName))
            {
                return;
            }
            ScriptMetadataConnector.DocumentName = documentName;
            ScriptMetadataConnector.DVmetadataValues = dvMetadataValues;
            var connectorSettings = new PowerSharpConnectorSettings(Settings);
            var script = GetScript(connectorSettings);
            ScriptMetadataConnector.QuestionList = connectorSettings.ConnectorQuestions;
            try
            {
                if (string.Compare(connectorSettings.ScriptType, "C#", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    ScriptMetadata.Logger = ScriptLogger;
                    ScriptMetadata.Parser = ScriptParser;
                    ExecuteCSharpScript(connectorSettings, script);
                }
                else
                {
                    ScriptMetadata.Logger = PsLogger;
                    ScriptMetadata.Parser = ScriptParser;
                    _originalContext = SynchronizationContext.Current;
                    ExecutePowerShellScript(connectorSettings, script);
                }
                LogInfo(Resources.SCRIPT_EXECUTED_COMPLETE);
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                {
                    throw new PowerSharpException(ex.InnerException.Message + "\n", ex);
                }
                else
                {
                    throw new PowerSharpException(ex.Message + "\n", ex);
                }
            }
        }
    }
}
