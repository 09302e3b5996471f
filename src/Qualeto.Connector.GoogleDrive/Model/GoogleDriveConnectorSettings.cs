/*
 * Reads and writes the connector's settings as an XML string whose root carries a "ver" attribute.
 * The constructor parses the string and, for each known version, fills the properties and the
 * ConnectorQuestions list. GetSettingsXml writes the current layout back, stamped with
 * SettingsVersion. Version 1 used different node names and Base64-encoded values. Version 2 shares
 * the current layout, but its connection id is discarded on load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Qualeto.Connector.GoogleDrive.Helpers;
using Qualeto.CSCommon.Types;
using Qualeto.Question.Models;

namespace Qualeto.Connector.GoogleDrive.Model
{
    public class GoogleDriveConnectorSettings : XElementBase
    {
        public const string RootNode = "settings";

        public const string DriveIdNode = "driveid";
        public const string FolderIdNode = "folderid";
        public static string FolderDisplayNode = "folderdisplayname";
        public const string DocumentNameNode = "documenttitle";
        public static string SubFolderNode = "subfolder";
        public static string OverwriteIfExistsNode = "overwriteIfExists";
        public const string ConnectorQuestionsNode = "connectorquestions";
        public const string QuestionNode = "question";
        public const string QTagNameNode = "qtagname";
        public const string QQuestionNode = "qquestion";
        public const string QDefaultValueNode = "qdefaultvalue";
        public const string QRegexNode = "qregex";
        public const string QSampleNode = "qsample";
        public const string QTooltipNode = "qtooltip";
        public const string QQuestionTypeNode = "qquestiontype";
        public const string QMinSizeNode = "qminsize";
        public const string QMaxSizeNode = "qmaxsize";
        public const string QIsRequiredNode = "qisrequired";
        public const string QPicklistNode = "qpicklist";
        public const string QPicklistItemNode = "qpicklistitem";
        /// <summary>
        /// The version that GetSettingsXml writes and that the constructor demands when
        /// checkVersion is true.
        /// </summary>
        public const string SettingsVersion = "3";
        public static string ConnectionIdNode = "connectionid";
        public string DriveId { get; set; }
        public string ConnectionId { get; set; }
        public string Title { get; set; }
        public string FolderId { get; set; }
        public string FolderDisplay { get; set; }
        public string SubFolder { get; set; }
        public bool OverwriteIfExists { get; set; }
        public List<ConnectorQuestion> ConnectorQuestions { get; } = new List<ConnectorQuestion>();

        /// <summary>
        /// Empty or whitespace input leaves every property at its default and the question list
        /// empty. Malformed XML makes XDocument.Parse throw.
        /// </summary>
        public GoogleDriveConnectorSettings(string settings, bool checkVersion)
        {
            if (string.IsNullOrWhiteSpace(settings)) return;
            var xml = XDocument.Parse(settings);
            var root = xml.Root;
            if (root == null) return;

            var version = root.Attribute("ver");
            // With checkVersion set, a missing or non-"3" attribute throws; for example ver="2"
            // raises the exception with expected "3" and found "2".
            if (checkVersion)
            {
                if (version == null || version.Value != SettingsVersion)
                {
                    throw new GoogleDriveSettingsVersionException(SettingsVersion, version?.Value ?? "null");
                }
            }

            // A missing or unknown version that gets past the check fills nothing, so the object
            // keeps its defaults.
            switch (version?.Value)
            {
                case "1":
                    PopulateV1SettingsFromXml(xml);
                    break;
                case "2":
                    PopulateSettingsFromXml(root);
                    // Version 2 settings share the current node layout, but any stored connection
                    // id is dropped, so the user must pick a connection again.
                    ConnectionId = null;
                    break;
                case "3":
                    PopulateSettingsFromXml(root);
                    break;
            }
        }

        /// <summary>
        /// Produces the current (version 3) layout; null properties become empty elements, and
        /// OverwriteIfExists is written as "yes" or "no".
        /// </summary>
        public string GetSettingsXml()
        {
            var doc = new XDocument
            (
                new XElement
                (
                    RootNode,
                    new XElement(DriveIdNode, DriveId),
                    new XElement(ConnectionIdNode, ConnectionId),
                    new XElement(DocumentNameNode, Title),
                    new XElement(FolderIdNode, FolderId),
                    new XElement(FolderDisplayNode, FolderDisplay),
                    new XElement(SubFolderNode, SubFolder),
                    new XElement(OverwriteIfExistsNode, OverwriteIfExists ? "yes" : "no"),
                    new XElement(SetQuestionsXML())
                ));
            doc.Root?.SetAttributeValue("ver", SettingsVersion);
            return doc.ToString();
        }

        /// <summary>
        /// Builds one question element per ConnectorQuestion, in list order, with the child names
        /// that LoadConnectorQuestions reads back.
        /// </summary>
        private XElement SetQuestionsXML()
        {
            var questionsElement = new XElement(ConnectorQuestionsNode);

            foreach (var cq in ConnectorQuestions)
            {
                var q = new XElement(QuestionNode);
                var picks = new XElement(QPicklistNode);

                q.Add(new XElement(QTagNameNode, cq.TagName));
                q.Add(new XElement(QQuestionNode, cq.Question));
                q.Add(new XElement(QDefaultValueNode, cq.DefaultValue));
                q.Add(new XElement(QRegexNode, cq.Regex));
                q.Add(new XElement(QSampleNode, cq.Sample));
                q.Add(new XElement(QTooltipNode, cq.Tooltip));
                q.Add(new XElement(QMinSizeNode, cq.MinimumSize));
                q.Add(new XElement(QMaxSizeNode, cq.MaximumSize));
                q.Add(new XElement(QIsRequiredNode, cq.IsRequired));
                // The question type is stored as its integer value, and LoadConnectorQuestions
                // casts it back the same way.
                q.Add(new XElement(QQuestionTypeNode, (int?) cq.QuestionType));
                if (cq.Picklist != null)
                {
                    foreach (var item in cq.Picklist)
                    {
                        var p = new XElement(QPicklistItemNode);
                        // Only the display name is written; on reload GetPicklistItems sets both
                        // Value and DisplayName from this text.
                        p.SetValue(item.DisplayName);
                        picks.Add(p);
                    }
                }
                // The picklist element is added even when there are no items, so a saved question
                // always has one.
                q.Add(picks);
                questionsElement.Add(q);
            }

            return questionsElement;
        }

        /// <summary>
        /// Returns null when the child element is absent, rather than throwing.
        /// </summary>
        private static string ReadNode(XContainer element, string node) => element.Element(node)?.Value;

        private void PopulateSettingsFromXml(XContainer root)
        {
            DriveId = ReadNode(root, DriveIdNode);
            ConnectionId = ReadNode(root, ConnectionIdNode);
            Title = ReadNode(root, DocumentNameNode);
            FolderId = ReadNode(root, FolderIdNode);
            FolderDisplay = ReadNode(root, FolderDisplayNode);
            SubFolder = ReadNode(root, SubFolderNode);
            // The comparison ignores case, so "Yes" or "YES" mean true and any other text means
            // false.
            OverwriteIfExists = ReadNode(root, OverwriteIfExistsNode).ToLower() == "yes";

            LoadConnectorQuestions(root);
        }

        /// <summary>
        /// Version 1 used the node names "title", "folder-id" and "folder-display", with Base64
        /// UTF-16 values. DriveId, ConnectionId and OverwriteIfExists are not set from this layout.
        /// </summary>
        private void PopulateV1SettingsFromXml(XDocument xml)
        {
            if (xml.Root == null) return;
            var titleNode = xml.Root.Element("title");
            var folderIdNode = xml.Root.Element("folder-id");
            var folderDisplayNode = xml.Root.Element("folder-display");
            var subFolderNode = xml.Root.Element(SubFolderNode);
            if (folderIdNode != null) FolderId = CommonFunctions.Decode64(folderIdNode.Value);
            if (titleNode != null) Title = CommonFunctions.Decode64(titleNode.Value);
            if (folderDisplayNode != null) FolderDisplay = CommonFunctions.Decode64(folderDisplayNode.Value);
            if (subFolderNode != null) SubFolder = CommonFunctions.Decode64(subFolderNode.Value);

            LoadConnectorQuestions(xml.Root);
        }

        private void LoadConnectorQuestions(XContainer root)
        {
            // Clearing first makes repeated loads replace the list rather than append to it.
            ConnectorQuestions.Clear();
            // Every child of the questions element is treated as a question, whatever its name;
            // Select is lazy and only runs in the loop below.
            var questions = root.Element(ConnectorQuestionsNode).Elements().Select(question =>
                new ConnectorQuestion()
                {
                    TagName = ReadNode(question, QTagNameNode),
                    Question = ReadNode(question, QQuestionNode),
                    DefaultValue = ReadNode(question, QDefaultValueNode),
                    Regex = ReadNode(question, QRegexNode),
                    Sample = ReadNode(question, QSampleNode),
                    Tooltip = ReadNode(question, QTooltipNode),
                    MinimumSize = GetInt(question, QMinSizeNode),
                    MaximumSize = GetInt(question, QMaxSizeNode),
                    IsRequired = GetBool(question, QIsRequiredNode),
                    QuestionType = (Question.Helpers.QuestionType?) GetInt(question, QQuestionTypeNode),
                    Picklist = GetPicklistItems(GetElement(question, QPicklistNode))
                });
            foreach (var cq in questions)
            {
                ConnectorQuestions.Add(cq);
            }
        }

        /// <summary>
        /// Each child element becomes a StringPicklistItem whose Value and DisplayName are both its
        /// text; for example, an item "Red" yields Value "Red" and DisplayName "Red".
        /// </summary>
        private List<PicklistItem> GetPicklistItems(XElement picklistItems)
        {
            List<PicklistItem> items = new List<PicklistItem>();
            foreach (var element in picklistItems.Elements())
            {
                var i = new StringPicklistItem();
                i.Value = element.Value;
                i.DisplayName = i.Value;
                items.Add(i);
            }

            return items;
        }
    }
}
