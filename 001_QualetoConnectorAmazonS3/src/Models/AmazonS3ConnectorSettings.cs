using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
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
        private const string ConnectorQuestionsNode = "connectorquestions";
        private const string QuestionNode = "question";
        private const string QTagNameNode = "qtagname";
        private const string QQuestionNode = "qquestion";
        private const string QDefaultValueNode = "qdefaultvalue";
        private const string QRegexNode = "qregex";
        private const string QSampleNode = "qsample";
        private const string QTooltipNode = "qtooltip";
        private const string QQuestionTypeNode = "qquestiontype";
        private const string QMinSizeNode = "qminsize";
        private const string QMaxSizeNode = "qmaxsize";
        private const string QIsRequiredNode = "qisrequired";
        private const string QPicklistNode = "qpicklist";
        private const string QPicklistItemNode = "qpicklistitem";

        public AmazonS3ConnectorSettings(string settings) : base(settings, AmazonS3Constants.Cs)
        {
            ConnectorQuestions = Root.Elements(ConnectorQuestionsNode).Elements(QuestionNode).Select(question => new ConnectorQuestion
            {
                TagName = XElementBase.GetString(question, QTagNameNode),
                Question = XElementBase.GetString(question, QQuestionNode),
                DefaultValue = XElementBase.GetString(question, QDefaultValueNode),
                Regex = XElementBase.GetString(question, QRegexNode),
                Sample = XElementBase.GetString(question, QSampleNode),
                Tooltip = XElementBase.GetString(question, QTooltipNode),
                QuestionType = (QuestionType?)XElementBase.GetInt(question, QQuestionTypeNode),
                MinimumSize = XElementBase.GetInt(question, QMinSizeNode),
                MaximumSize = XElementBase.GetInt(question, QMaxSizeNode),
                IsRequired = XElementBase.GetBool(question, QIsRequiredNode),
                Picklist = XElementBase.GetElement(question, QPicklistNode).Elements()
                    .Select(item => (PicklistItem)new StringPicklistItem { Value = item.Value, DisplayName = item.Value }).ToList()
            }).ToList();
            XElementBase.SetAttribute(Root, VersionAttribute, SettingVersion);
        }

        public List<ConnectorQuestion> ConnectorQuestions { get; }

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

        public string RegionalEndPoint
        {
            get => GetString(RegionalEndPointNode);
            set => Set(RegionalEndPointNode, value);
        }

        protected override void AddSettingsToRoot()
        {
            var questionsNode = GetNode(ConnectorQuestionsNode);
            questionsNode.RemoveAll();
            foreach (var question in ConnectorQuestions)
            {
                var xe = new XElement(QuestionNode);
                XElementBase.Set(xe, QTagNameNode, question.TagName);
                XElementBase.Set(xe, QQuestionNode, question.Question);
                XElementBase.Set(xe, QDefaultValueNode, question.DefaultValue);
                XElementBase.Set(xe, QRegexNode, question.Regex);
                XElementBase.Set(xe, QSampleNode, question.Sample);
                XElementBase.Set(xe, QTooltipNode, question.Tooltip);
                XElementBase.Set(xe, QMinSizeNode, question.MinimumSize);
                XElementBase.Set(xe, QMaxSizeNode, question.MaximumSize);
                XElementBase.Set(xe, QIsRequiredNode, question.IsRequired);
                XElementBase.Set(xe, QQuestionTypeNode, (int?)question.QuestionType);
                xe.Add(new XElement(QPicklistNode, (question.Picklist ?? new List<PicklistItem>())
                    .Select(item => new XElement(QPicklistItemNode, item.DisplayName))));
                questionsNode.Add(xe);
            }
        }
    }
}
