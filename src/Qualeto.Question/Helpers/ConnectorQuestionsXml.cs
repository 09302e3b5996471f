/*
 * Maps connector questions to and from XML below a settings root. Read turns each question element
 * inside the connectorquestions elements into a ConnectorQuestion. Write replaces every existing
 * connectorquestions element with one rebuilt from the given list. Single-value fields go through
 * XElementBase's get and set helpers by child-element name. The picklist is a child element
 * holding one element per item.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Qualeto.CSCommon.Types;
using Qualeto.Question.Models;

namespace Qualeto.Question.Helpers
{
    /// <summary>
    /// Reads and writes a connector's questions in its settings XML (connectorquestions/question nodes).
    /// </summary>
    public static class ConnectorQuestionsXml
    {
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

        public static List<ConnectorQuestion> Read(XElement root)
        {
            // Questions are read from every connectorquestions element, in document order, and a
            // root without one gives an empty list. Picklist items are taken from every child of
            // the picklist element, whatever its name. Each item's text becomes both Value and
            // DisplayName.
            return root.Elements(ConnectorQuestionsNode).Elements(QuestionNode).Select(question => new ConnectorQuestion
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
        }

        public static void Write(XElement root, IEnumerable<ConnectorQuestion> questions)
        {
            // Removing first keeps a single connectorquestions element however often Write runs.
            // The new one is appended as the root's last child.
            root.Elements(ConnectorQuestionsNode).Remove();
            root.Add(new XElement(ConnectorQuestionsNode, questions.Select(question =>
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
                // Only DisplayName is written for each item, so an item whose Value differs reads
                // back with Value equal to DisplayName, for example Value "1" and DisplayName
                // "Yes" returns as "Yes"/"Yes". A null Picklist writes an empty picklist element.
                xe.Add(new XElement(QPicklistNode, (question.Picklist ?? new List<PicklistItem>())
                    .Select(item => new XElement(QPicklistItemNode, item.DisplayName))));
                return xe;
            })));
        }
    }
}
