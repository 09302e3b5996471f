/*
 * Keeps the connector's configuration as XML on top of ConnectorSettingsBase. Scalar values are
 * read and written straight through the base element helpers. The framework references, external
 * references and questions are loaded into lists when the object is built. AddSettingsToRoot
 * writes those lists back as child nodes, so callers change the lists and then ask for the XML.
 * Picklists keep only their text, which becomes both value and display name when read back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Qualeto.CSCommon.Types;
using Qualeto.Connectors;
using Qualeto.Question.Helpers;
using Qualeto.Question.Models;

namespace Qualeto.Connector.PowerSharp
{
    /// <summary>
    /// Settings for this connector
    /// </summary>
    public class PowerSharpConnectorSettings : ConnectorSettingsBase
    {
        /// <summary>
        /// The settings format version stamped on the root element by the constructor.
        /// </summary>
        private const string VersionAttribute = "ver";
        private const string SettingVersion = "1";
        private const string ScriptTypeNode = "scripttype";
        private const string ScriptNode = "script";
        private const string AssemblyRefNode = "assembly";
        private const string ReferenceNode = "frameworkreferences";
        private const string ExternalReferenceNode = "externalreferences";
        private const string ScriptFilePathNode = "scriptfilepath";
        private const string TestDocumentNode = "testdocument";
        private const string SettingsExpandedNode = "settingsexpanded";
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

        /// <summary>
        /// Reference to .Net framework in List
        /// </summary>
        public List<string> FrameworkReferences { get; } = new List<string>();

        /// <summary>
        /// External assembly references in List.
        /// </summary>
        public List<string> ExternalReferences { get; } = new List<string>();

        /// <summary>
        /// List of Question.
        /// </summary>
        public List<ConnectorQuestion> ConnectorQuestions { get; } = new List<ConnectorQuestion>();

        /// <summary>
        /// The lists are filled from the parsed root, and the version attribute is set to "1" on
        /// every load.
        /// </summary>
        public PowerSharpConnectorSettings(string settings) : base(settings, "4ehgf.Gh.s5eghg")
        {
            LoadNetReferenceFields();
            LoadExternalReferenceFields();
            LoadConnectorQuestions();
            XElementBase.SetAttribute(Root, VersionAttribute, SettingVersion);
        }

        public string ScriptType
        {
            get => GetString(ScriptTypeNode);
            set => Set(ScriptTypeNode, value);
        }

        public string PowerSharpScript
        {
            get => GetString(ScriptNode);
            set => SetCData(ScriptNode, value);
        }

        public string ScriptFilePath
        {
            get => GetString(ScriptFilePathNode);
            set => Set(ScriptFilePathNode, value);
        }

        public string TestDocument
        {
            get => GetString(TestDocumentNode);
            set => Set(TestDocumentNode, value);
        }

        /// <summary>
        /// Defaults to true when the node is absent.
        /// </summary>
        public bool SettingsExpanded
        {
            get => GetBool(SettingsExpandedNode, true);
            set => Set(SettingsExpandedNode, value);
        }

        /// <summary>
        /// Reads every child of every framework references node, whatever the child element is
        /// named.
        /// </summary>
        private void LoadNetReferenceFields()
        {
            FrameworkReferences.Clear();
            var frameworkReferenceNode = Root.Elements(ReferenceNode);
            foreach (var items in frameworkReferenceNode.Elements())
            {
                FrameworkReferences.Add(items.Value);
            }
        }
        /// <summary>
        /// Reads every child of every external references node; the element names are ignored, just
        /// as for framework references.
        /// </summary>
        private void LoadExternalReferenceFields()
        {
            ExternalReferences.Clear();
            var externalReferenceNode = Root.Elements(ExternalReferenceNode);
            foreach (var items in externalReferenceNode.Elements())
            {
                ExternalReferences.Add(items.Value);
            }
        }
        /// <summary>
        /// Builds one question from each question element under every connector questions node.
        /// Values are read through XElementBase with each child element name; the question type is
        /// stored as an integer and cast back to QuestionType.
        /// </summary>
        private void LoadConnectorQuestions()
        {
            ConnectorQuestions.Clear();
            var connectorQuestions = Root.Elements(ConnectorQuestionsNode)
                .Elements(QuestionNode)
                .Select(question => new ConnectorQuestion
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
                    Picklist = GetPicklistItems(XElementBase.GetElement(question, QPicklistNode))
                });
            foreach (var question in connectorQuestions)
            {
                ConnectorQuestions.Add(question);
            }
        }
        /// <summary>
        /// Each child becomes a StringPicklistItem whose Value and DisplayName are the same text,
        /// which matches what AddSettingsToRoot writes.
        /// </summary>
        private List<PicklistItem> GetPicklistItems(XElement picklistItems)
        {
            var picklists = new List<PicklistItem>();
            foreach (var pickList in picklistItems.Elements())
            {
                var item = new StringPicklistItem();
                item.Value = pickList.Value;
                item.DisplayName = item.Value;
                picklists.Add(item);
            }
            return picklists;
        }
        /// <summary>
        /// Clears and rebuilds the three list nodes from the in-memory lists, so an item removed
        /// from a list does not survive in the XML.
        /// </summary>
        protected override void AddSettingsToRoot()
        {
            var assemblyRefNode = GetNode(ReferenceNode);
            var externalRefNode = GetNode(ExternalReferenceNode);
            var connectorQuestionsNode = GetNode(ConnectorQuestionsNode);
            assemblyRefNode.RemoveAll();
            externalRefNode.RemoveAll();
            connectorQuestionsNode.RemoveAll();
            foreach (var items in FrameworkReferences)
            {
                var itemNode = new XElement(AssemblyRefNode);
                itemNode.SetValue(items);
                assemblyRefNode.Add(itemNode);
            }
            foreach (var items in ExternalReferences)
            {
                // External references use the same "assembly" element name as framework
                // references; the parent node keeps the two lists apart.
                var itemNode = new XElement(AssemblyRefNode);
                itemNode.SetValue(items);
                externalRefNode.Add(itemNode);
            }
            foreach (var question in ConnectorQuestions)
            {
                var xe = new XElement(QuestionNode);
                // An empty picklist element is written even when the question has no picklist, so
                // each question element carries one.
                var picklistNode = new XElement(QPicklistNode);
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
                if (question.Picklist != null)
                {
                    foreach (var item in question.Picklist)
                    {
                        var picklistItemNode = new XElement(QPicklistItemNode);
                        // Only the display name is saved; when the settings are read back it
                        // becomes the value as well.
                        picklistItemNode.SetValue(item.DisplayName);
                        picklistNode.Add(picklistItemNode);
                    }
                    
                }
                xe.Add(picklistNode);
                connectorQuestionsNode.Add(xe);
            }
        }
    }
}
