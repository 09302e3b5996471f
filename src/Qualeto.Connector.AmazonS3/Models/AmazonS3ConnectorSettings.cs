/*
 * Wraps the connector's XML settings. Each property reads or writes a child node of Root through
 * the base class. ConnectorQuestions is read from Root once, in the constructor, and is written
 * back through AddSettingsToRoot.
 */
using System.Collections.Generic;
using Qualeto.Connectors;
using Qualeto.CSCommon.Types;
using Qualeto.Question.Helpers;
using Qualeto.Question.Models;

namespace Qualeto.Connector.AmazonS3.Models
{
    /// <summary>
    /// Settings of the Amazon S3 connector, kept as XML.
    /// </summary>
    public class AmazonS3ConnectorSettings : ConnectorSettingsBase
    {
        private const string VersionAttribute = "ver";
        private const string SettingVersion = "1";
        private const string ConnectionIdNode = "connectionid";
        private const string ConnectionNode = "connection";
        private const string BucketNode = "bucket";
        private const string FileNameNode = "filename";
        private const string FolderNode = "folder";
        private const string OverwriteNode = "overwrite";
        private const string AccessKeyNode = "accesskey";
        private const string SecretKeyNode = "secretkey";
        private const string RegionalEndPointNode = "region";

        public AmazonS3ConnectorSettings(string settings) : base(settings, AmazonS3Constants.ConnectionPassphrase)
        {
            ConnectorQuestions = ConnectorQuestionsXml.Read(Root);
            // Runs after the questions are read, so any version already stored is replaced by "1".
            XElementBase.SetAttribute(Root, VersionAttribute, SettingVersion);
        }

        /// <summary>
        /// This is the same list instance for the object's whole life. Edits to it, such as those
        /// made by Save in the settings view model, reach the XML only through AddSettingsToRoot.
        /// </summary>
        public List<ConnectorQuestion> ConnectorQuestions { get; }

        /// <summary>
        /// Names a connection held by the connection services. When it is blank,
        /// GetClientParameters uses the AccessKey, SecretKey and RegionalEndPoint stored here
        /// instead.
        /// </summary>
        public string ConnectionId
        {
            get => GetString(ConnectionIdNode);
            set => Set(ConnectionIdNode, value);
        }

        /// <summary>The name of the connection; empty when the keys are kept in the settings.</summary>
        public string Connection
        {
            get => GetString(ConnectionNode);
            set => Set(ConnectionNode, value);
        }

        public string BucketName
        {
            get => GetString(BucketNode);
            set => Set(BucketNode, value);
        }

        public string FileName
        {
            // A missing node reads as an empty string. The other string getters pass on whatever
            // GetString returns.
            get => GetString(FileNameNode) ?? "";
            set => Set(FileNameNode, value);
        }

        public string Folder
        {
            get => GetString(FolderNode);
            set => Set(FolderNode, value);
        }

        public bool OverwriteFileIfItExists
        {
            // Reads as false when the node is absent.
            get => GetBool(OverwriteNode, false);
            set => Set(OverwriteNode, value);
        }

        public string AccessKey
        {
            get => GetString(AccessKeyNode);
            set => Set(AccessKeyNode, value);
        }

        public string SecretKey
        {
            get => GetString(SecretKeyNode);
            set => Set(SecretKeyNode, value);
        }

        /// <summary>
        /// Either a region system name or an absolute http(s) URL; AuthenticateAsync decides which
        /// by parsing it.
        /// </summary>
        public string RegionalEndPoint
        {
            get => GetString(RegionalEndPointNode);
            set => Set(RegionalEndPointNode, value);
        }

        protected override void AddSettingsToRoot()
        {
            ConnectorQuestionsXml.Write(Root, ConnectorQuestions);
        }
    }
}
