using Qualeto.Connector.Connections;
using Qualeto.Types;
using Qualeto.Connectors;
using Qualeto.Types.Connections;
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
using Qualeto.Connector.AmazonS3.Models;
using Qualeto.Connector.AmazonS3.Views;
using Qualeto.Connector.AmazonS3.Properties;
using System.Threading.Tasks;
using Qualeto.Question.Models;
using Amazon.S3;
using Amazon.S3.IO;
using Amazon.S3.Model;
using Amazon.S3.Util;
using Qualeto.Connector.AmazonS3.AmazonS3Api;

namespace Qualeto.Connector.AmazonS3
{
  public abstract class AmazonS3Connection : IQualetoConnections
  {
    protected AmazonS3Connection(IConnectionServices connectionServices)
    {
      ConnectionServices = connectionServices ?? throw new ArgumentNullException(nameof(connectionServices));
      ConnectionServices.RegisterCaller(this);
    }

    protected IConnectionServices ConnectionServices { get; }

    public IReadOnlyCollection<IPropertyDefinition> ConnectionPropertyDefinitions
    {
      get
      {
        // These three property names must match the names passed to GetString in
        // Login.GetClientParameters and in the login view model.
        var properties = new List<IPropertyDefinition>
        {
            new StringPropertyDefinition(new Guid("{253BBB71-2927-4E84-933D-D4114618C32D}"),
                "AccessKey",
                Resources.ACCESSKEY,
                Resources.ACCESSKEY_DESC,
                PropertyScope.System, true, int.MaxValue, null, null, PropertyButtons.None),
            new StringPropertyDefinition(new Guid("{AE6F89AA-74F7-4305-ACE7-102368160842}"),
                "SecretKey",
                Resources.SECRETKEY,
                Resources.SECRETKEY_DESC,
                PropertyScope.System, true, int.MaxValue, null, null, PropertyButtons.None),
            new StringPropertyDefinition(new Guid("{8E1608C5-EAEA-47C2-A146-43968C729B90}"),
                "RegionalEndPoint",
                Resources.REGIONALENDPOINT,
                Resources.REGIONALENDPOINT_DESC,
                PropertyScope.System, true, int.MaxValue, null, null, PropertyButtons.None),
        };

        // A new list is built on every get, so callers cannot alter the definitions.
        return new ReadOnlyCollection<IPropertyDefinition>(properties);
      }
    }
  }

  /// <summary>
  /// AmazonS3Connector class.
  /// </summary>
  [Export(typeof(IQualetoConnector))]
  [ExportMetadata("Guid", AmazonS3Constants.GUID)]
  [ExportMetadata("ApiVersion", "2.0")]
  public class AmazonS3Connector : AmazonS3Connection, IQualetoConnector, IDisposable
  {
    private AmazonS3ConnectorSettings _connectorSettings;

    public string Version
    {
      get { return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion; }
    }

    /// <summary>
    /// The description that is shown to the user within the Connector Configuration window.
    /// </summary>
    public string Description
    {
      get { return "Amazon S3"; }
    }

    /// <summary>
    /// Connector settings.
    /// </summary>
    public string SettingsDescription
    {
      get
      {
        // Reads a copy parsed from the current XML. Settings must have been assigned first, or
        // this throws.
        var settings = new AmazonS3ConnectorSettings(_connectorSettings.GetSettingsXml());

        var properties = new List<string>()
        {
          Resources.CONNECTION,
          Resources.BUCKET,
          Resources.FILE_NAME,
          Resources.FOLDER,
          Resources.OVERWRITE_IF_FILE_EXISTS
        };

        // Every label is padded to the longest one so the colons line up. Question tag names
        // longer than that are not cut.
        var padding = properties.Max(t => t.Length);
        var sb = new StringBuilder();

        // Connection and bucket are listed only when a named connection is set.
        if (!string.IsNullOrWhiteSpace(settings.Connection))
        {
          sb.AppendLine(FormatSetting(padding, properties[0], settings.Connection));
          sb.AppendLine(FormatSetting(padding, properties[1], settings.BucketName));
        }
        sb.AppendLine(FormatSetting(padding, properties[2], settings.FileName));
        sb.AppendLine(FormatSetting(padding, properties[3], settings.Folder));
        sb.AppendLine(FormatSetting(padding, properties[4], settings.OverwriteFileIfItExists ? "Yes" : "No"));

        // Without questions, the questions header is left out entirely.
        if (!settings.ConnectorQuestions.Any()) return sb.ToString();
        sb.AppendLine("");
        sb.AppendLine(Resources.QUESTIONS);

        foreach (var item in settings.ConnectorQuestions)
        {
          sb.AppendLine(FormatSetting(padding, item.TagName, item.Question));
        }

        return sb.ToString();
      }
    }

    /// <summary>
    /// For example, maxLength 8 turns key "Folder" into "Folder   : " followed by the value.
    /// </summary>
    private static string FormatSetting(int maxLength, string key, string value)
    {
      return key.PadRight(maxLength, ' ') + " : " + value;
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    [ImportingConstructor]
    public AmazonS3Connector([Import("ConnectionServices")] IConnectionServices connectionServices)
        :
        base(connectionServices)
    {
    }

    /// <summary>
    /// Connector settings.
    /// </summary>
    public string Settings
    {
      get { return _connectorSettings.GetSettingsXml(); }
      // Replaces the whole settings object. The getter serializes whatever that object holds now.
      set { _connectorSettings = new AmazonS3ConnectorSettings(value); }
    }

    public string ActiveIconName
    {
      get
      {
        return "Qualeto.Connector.AmazonS3.Images.AmazonS3Active.ico";
      }
    }

    public string DisabledIconName
    {
      get
      {
        return "Qualeto.Connector.AmazonS3.Images.AmazonS3Inactive.ico";
      }
    }

    /// <summary>
    /// Log event.
    /// To use it call LogInfo(...), LogWarning(...) and LogDetailed(...) functions.
    /// </summary>
    public event LogMessageEventHandler LogMessageEvent;


    /// <summary>
    /// Required.
    /// This function is called when the Dispose of the Common.InteractionServices class is fired.
    /// </summary>
    public void Dispose()
    {
      //Do nothing.
    }

    /// <summary>
    /// Not used. Empty body.
    /// </summary>
    public void EndUpload()
    {
      // Do nothing.
    }

    /// <summary>
    /// Required.
    /// This function is called at the start of running the ProcessFlow (after GetSourcePluginUi)
    /// This gives the connector the current 639 language/country configuration (ie fr-CA). 
    /// This can be used to set up strings passed to the connection's plugin.
    /// </summary>
    /// <param name="locale"></param>
    public void SetLocale(string locale)
    {
      // Do nothing.
    }

    /// <summary>
    /// This function is called when the Setup button is clicked on the Connection configuration screen.
    /// </summary>
    public void Setup()
    {
      // The setup window edits the live settings object, so the XML snapshot is restored when the
      // dialog returns false or null.
      var currentSettingsString = Settings;

      var setupWindow = new AmazonS3Setup(ConnectionServices, _connectorSettings);
      if (setupWindow.ShowDialog() != true)
        Settings = currentSettingsString;
    }

    /// <summary>
    /// Required
    /// This function is called at the start of running the process flow, before UploadDocument functions are called.
    /// Instance is the thread number (0 to MaximumMultithread minus 1).
    /// Use it if you want to set up the connection on a per instance basis.
    /// </summary>
    /// <param name="instance"></param>
    public void StartUpload(int instance)
    {
      // Do nothing.
    }

    /// <summary>
    /// Required.
    /// This function uploads the file at documentName.
    /// </summary>
    /// <param name="documentName"></param>
    public void Upload(string documentName)
    {
      // The local file name is the key used when no file name is configured.
      var fileName = Path.GetFileName(documentName);
      try
      {
        LogInfo(Resources.PARSINGOUTDIR);
        LogDetailed(Resources.DISPALYOUTDIR + _connectorSettings.FileName);

        // Upload uses FileName literally. Only UploadExternal expands [Tag] expressions.
        var newKeyName = _connectorSettings.FileName;
        if (string.IsNullOrEmpty(newKeyName)) newKeyName = fileName;
        // Slashes become '!' so the name cannot add key levels; folders come only from Folder. For
        // example, "a/b.pdf" becomes "a!b.pdf".
        newKeyName = newKeyName.Replace('/', '!'); 
        LogDetailed(Resources.PARSEDOUTPUT + newKeyName);
        var filePathToBucket = string.Empty;

        // A whitespace-only folder puts the key at the bucket root.
        if (!string.IsNullOrWhiteSpace(_connectorSettings.Folder))
        {
          filePathToBucket = _connectorSettings.Folder;
          if (!filePathToBucket.EndsWith("/")) filePathToBucket += "/";
          // Collapses runs of slashes to one at each end. For example, "//in//" becomes "/in/" and
          // "docs" becomes "docs/"; a single leading slash is kept.
          while (filePathToBucket.StartsWith("//"))
          {
            filePathToBucket = filePathToBucket.Remove(0, 1);
          }
          while (filePathToBucket.EndsWith("//"))
          {
            filePathToBucket = filePathToBucket.Remove(filePathToBucket.Length - 1, 1);
          }
          newKeyName = filePathToBucket + newKeyName;
        }

        LogInfo(Resources.CONNECTING_SERVER);

        var (accessKey, secretKey, regionalEndPoint) = Login.GetClientParameters(_connectorSettings, ConnectionServices);

        // A fresh client is authenticated per upload and disposed afterwards. The bucket list is
        // discarded.
        using (var amazonS3Client = Login.AuthenticateAsync(accessKey, secretKey, regionalEndPoint, CancellationToken.None).GetAwaiter().GetResult().Item1)
        {
          LogInfo(Resources.CONNECT_SUCCESS);

          if (!AmazonS3Util.DoesS3BucketExistV2(amazonS3Client, _connectorSettings.BucketName))
          {
            LogWarning(string.Format(Resources.BUCKET_IS_NOT_EXIST, _connectorSettings.BucketName));
            throw new ConnectorException(string.Format(Resources.BUCKET_IS_NOT_EXIST, _connectorSettings.BucketName));
          }

          LogInfo(string.Format(Resources.UPLOADING_File, _connectorSettings.BucketName));
          LogInfo(Resources.FOLDER + ":" + filePathToBucket);

          if (string.IsNullOrEmpty(newKeyName))
            newKeyName = fileName;

          LogInfo(Resources.FILE_NAME + ":" + newKeyName);

          // check the existed file - key name
          if (FileExists(newKeyName, _connectorSettings.BucketName, amazonS3Client) && !_connectorSettings.OverwriteFileIfItExists)
            throw new ConnectorException(string.Format(Resources.FILE_EXISTS_ERROR, newKeyName));

          UploadFiles.Upload(amazonS3Client, _connectorSettings.BucketName,
                                             newKeyName,
                                             documentName);
          LogInfo(Resources.UPLOADING_SUCCESSFUL);
        }
      }
      catch (Exception exception)
      {
        // Every failure, including the ConnectorExceptions thrown above, is logged as info and
        // rewrapped with the original as the inner exception.
        LogInfo(exception.Message);
        throw new ConnectorException(exception.Message, exception);
      }
    }

    /// <summary>
    /// Log Message raises a Message in the console.
    /// </summary>
    /// <param name="logType"></param>
    /// <param name="logMessage"></param>
    private void Log(LogType logType, string logMessage)
    {
      // With no subscriber the message is dropped.
      LogMessageEvent?.Invoke(this, new LogMessageEventArgs(logType, logMessage));
    }

    /// <summary>
    /// Logs the detailed message.
    /// </summary>
    /// <param name="logMessage">The log message.</param>
    private void LogDetailed(string logMessage)
    {
      Log(LogType.Detailed, logMessage);
    }

    /// <summary>
    /// Logs the info message.
    /// </summary>
    /// <param name="logMessage">The log message.</param>
    private void LogInfo(string logMessage)
    {
      Log(LogType.Info, logMessage);
    }

    /// <summary>
    /// Logs the warning message.
    /// </summary>
    /// <param name="logMessage">The log message.</param>
    private void LogWarning(string logMessage)
    {
      Log(LogType.Warning, logMessage);
    }

    /// <summary>
    /// Required.
    /// This function is called when a process is added.
    /// You can use this to keep track of how many processes are using the connection.
    /// Instance is the thread number (0 to MaximumMultithread minus 1).
    /// You can use this value to keep track of per instance set up/shut down.
    /// </summary>
    /// <param name="instance"></param>
    public void InstanceAdded(int instance)
    {
      // Do nothing.
    }

    /// <summary>
    /// Required.
    /// This function is called when a process is removed.
    /// You can use this to keep tack of how any processes are using the connection.
    /// Instance is the thread number (0 to MaximumMultithread minus 1).
    /// You can use this value to keep track of per instance set up/shut down.
    /// </summary>
    /// <param name="instance"></param>
    public void InstanceRemoved(int instance)
    {
      // Do nothing.
    }

    /// <summary>
    /// Asks S3 whether the exact key exists, which costs one request.
    /// </summary>
    private static bool FileExists(string fileKey, string bucketName, IAmazonS3 s3Client)
    {
      var fileInfo = new S3FileInfo(s3Client, bucketName, fileKey);

      return fileInfo.Exists;
    }

    public object GetTypes()
    {
      // Returns questions from a fresh parse, so edits to the returned list do not reach the
      // connector's settings.
      var settings = new AmazonS3ConnectorSettings(_connectorSettings.GetSettingsXml());

      return settings.ConnectorQuestions;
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
    /// Same flow as Upload, but [Tag] expressions in the file name and folder are filled from the
    /// metadata values, then from question defaults.
    /// </summary>
    public void UploadExternal(string file, Dictionary<string, string> dvMetadataValues, string name, string folder)
    {
      var fileName = Path.GetFileName(file);
      try
      {
        LogInfo(Resources.PARSINGOUTDIR);
        LogDetailed(Resources.DISPALYOUTDIR + _connectorSettings.FileName);

        var newKeyName = ParseExpression(_connectorSettings.FileName, _connectorSettings.ConnectorQuestions, dvMetadataValues);
        if (string.IsNullOrEmpty(newKeyName)) newKeyName = fileName;
        // Tags are expanded before this replacement, so a slash inside a tag value also becomes
        // '!'.
        newKeyName = newKeyName.Replace('/', '!');
        LogDetailed(Resources.PARSEDOUTPUT + newKeyName);
        var filePathToBucket = string.Empty;

        if (!string.IsNullOrWhiteSpace(_connectorSettings.Folder))
        {
          filePathToBucket = _connectorSettings.Folder;
          if (!filePathToBucket.EndsWith("/")) filePathToBucket += "/";
          while (filePathToBucket.StartsWith("//"))
          {
            filePathToBucket = filePathToBucket.Remove(0, 1);
          }
          while (filePathToBucket.EndsWith("//"))
          {
            filePathToBucket = filePathToBucket.Remove(filePathToBucket.Length - 1, 1);
          }
          // Folder tags are expanded after the slash cleanup, so slashes inside a value are kept
          // as they come.
          filePathToBucket = ParseExpression(filePathToBucket, _connectorSettings.ConnectorQuestions, dvMetadataValues);
          newKeyName = filePathToBucket + newKeyName;
        }

        LogInfo(Resources.CONNECTING_SERVER);

        var (accessKey, secretKey, regionalEndPoint) = Login.GetClientParameters(_connectorSettings, ConnectionServices);

        using (var amazonS3Client = Login.AuthenticateAsync(accessKey, secretKey, regionalEndPoint, CancellationToken.None).GetAwaiter().GetResult().Item1)
        {
          LogInfo(Resources.CONNECT_SUCCESS);

          if (!AmazonS3Util.DoesS3BucketExistV2(amazonS3Client, _connectorSettings.BucketName))
          {
            LogWarning(string.Format(Resources.BUCKET_IS_NOT_EXIST, _connectorSettings.BucketName));
            throw new ConnectorException(string.Format(Resources.BUCKET_IS_NOT_EXIST, _connectorSettings.BucketName));
          }

          LogInfo(string.Format(Resources.UPLOADING_File, _connectorSettings.BucketName));
          LogInfo(Resources.FOLDER + ":" + filePathToBucket);

          if (string.IsNullOrEmpty(newKeyName))
            newKeyName = fileName;

          LogInfo(Resources.FILE_NAME + ":" + newKeyName);

          // check the existed file - key name
          if (FileExists(newKeyName, _connectorSettings.BucketName, amazonS3Client) && !_connectorSettings.OverwriteFileIfItExists)
            throw new ConnectorException(string.Format(Resources.FILE_EXISTS_ERROR, newKeyName));

          UploadFiles.Upload(amazonS3Client, _connectorSettings.BucketName,
                                             newKeyName,
                                             file);
          LogInfo(Resources.UPLOADING_SUCCESSFUL);
        }
      }
      catch (Exception exception)
      {
        LogInfo(exception.Message);
        throw new ConnectorException(exception.Message, exception);
      }
    }

    /// <summary>
    /// Metadata values win over question defaults. A tag found in neither stays as written, and a
    /// null value removes the tag text. For example, "Inv_[Client]" with Client = "North" gives
    /// "Inv_North".
    /// </summary>
    private static string ParseExpression(string target, List<ConnectorQuestion> questions, Dictionary<string, string> dvMetadataValues)
    {
      // Matches are found in the trimmed text but replaced in the untrimmed target. Replace swaps
      // every occurrence, so a repeated tag is handled on its first match.
      var matches = Regex.Matches(target.Trim(), @"\[[^]]*\]");

      foreach (Match match in matches)
      {
        // Group 1 is the tag name without the brackets; question tag names are compared
        // case-sensitively.
        var matchTagName = Regex.Match(match.Value, @"\[([^]]*)\]").Groups[1].ToString();

        if (dvMetadataValues.ContainsKey(matchTagName))
        {
          target = target.Replace(match.Value, dvMetadataValues[matchTagName]);
          continue;
        }

        var question = questions.Find(x => x.TagName == matchTagName);
        if (question != null) target = target.Replace(match.Value, question.DefaultValue);
      }

      return target;
    }
  }
}
