/*
 * Typed access to the connector's XML settings. The base class covers how to sign in, either
 * through a named connection or with a user name and password kept in the settings. The derived
 * class adds the site URLs, destination and mapping library, file name and overwrite flag, plus
 * two lists parsed from the root in the constructor: connector questions and column mappings.
 * AddSettingsToRoot writes both lists back to the root, replacing what was read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Qualeto.Connectors;
using Qualeto.CSCommon.Types;
using Qualeto.Question.Helpers;
using Qualeto.Question.Models;

namespace Qualeto.Connector.SharePoint.Helpers
{
    /// <summary>
    /// What AccessMethodManager needs to sign in: the connection, or a user name and password of its own.
    /// </summary>
    public abstract class SharePointSettingsBase : ConnectorSettingsBase
    {
        /// <summary>
        /// The settings string and the connector's passphrase constant go to the base class; Root
        /// is ready once it returns, and the derived constructor relies on that.
        /// </summary>
        protected SharePointSettingsBase(string settings) : base(settings, SharePointConstants.ConnectionPassphrase)
        {
        }

        /// <summary>The name of the connection; empty when the user name and password are kept in the settings.</summary>
        public string Connection
        {
            // A missing element reads as an empty string, which is why callers test it with
            // string.IsNullOrEmpty.
            get => GetString("connection") ?? "";
            set => Set("connection", value);
        }

        public string ConnectionId
        {
            // Unlike the other strings there is no fallback, so a missing id reads as null.
            get => GetString("connectionid");
            set => Set("connectionid", value);
        }

        public string UserName
        {
            get => GetString("username") ?? "";
            set => Set("username", value);
        }

        public string Password
        {
            get => GetString("password") ?? "";
            set => Set("password", value);
        }
    }

    /// <summary>
    /// Settings of the SharePoint connector, kept as XML.
    /// </summary>
    public class SharePointSettings : SharePointSettingsBase
    {
        private const string FieldsNode = "fields";
        private const string FieldNode = "field";

        public SharePointSettings(string settings) : base(settings)
        {
            // Both lists are built once here, and later edits go to these same instances.
            ConnectorQuestions = ConnectorQuestionsXml.Read(Root);
            // Each field element under fields becomes one mapping. A missing value becomes empty,
            // and a guid that is missing or doesn't parse becomes Guid.Empty rather than failing
            // the load.
            Fields = Root.Elements(FieldsNode).Elements(FieldNode).Select(field => new SharePointLibraryField
            {
                Key = XElementBase.GetString(field, "key"),
                Title = XElementBase.GetString(field, "title"),
                Type = XElementBase.GetString(field, "type"),
                Value = XElementBase.GetString(field, "value") ?? "",
                Guid = Guid.TryParse(XElementBase.GetString(field, "guid"), out var guid) ? guid : Guid.Empty,
                TermSetGuid = Guid.TryParse(XElementBase.GetString(field, "termsetguid"), out var termSet) ? termSet : Guid.Empty,
                TermStoreGuid = Guid.TryParse(XElementBase.GetString(field, "termstoreguid"), out var termStore) ? termStore : Guid.Empty
            }).ToList();
        }

        public List<ConnectorQuestion> ConnectorQuestions { get; }

        public List<SharePointLibraryField> Fields { get; }

        public string DesignTimeUrl
        {
            get => GetString("designtimeurl") ?? "";
            set => Set("designtimeurl", value);
        }

        public string RunTimeUrl
        {
            get => GetString("runtimeurl") ?? "";
            set => Set("runtimeurl", value);
        }

        public string DestinationLibraryTitle
        {
            get => GetString("destinationlibrary") ?? "";
            set => Set("destinationlibrary", value);
        }

        public string DestinationFolder
        {
            get => GetString("destinationfolder") ?? "";
            set => Set("destinationfolder", value);
        }

        public string MappingLibraryTitle
        {
            get => GetString("mappinglibrary") ?? "";
            set => Set("mappinglibrary", value);
        }

        public string FileName
        {
            get => GetString("filename") ?? "";
            set => Set("filename", value);
        }

        public bool Overwrite
        {
            // False is the default passed for a missing element, so an existing file is not
            // replaced unless this is set.
            get => GetBool("overwrite", false);
            set => Set("overwrite", value);
        }

        protected override void AddSettingsToRoot()
        {
            ConnectorQuestionsXml.Write(Root, ConnectorQuestions);
            // Old fields elements are removed first, so writing twice leaves one list, not two.
            Root.Elements(FieldsNode).Remove();
            // Each mapping becomes one field element with the same child names the constructor
            // reads.
            Root.Add(new XElement(FieldsNode, Fields.Select(field => new XElement(FieldNode,
                new XElement("key", field.Key), new XElement("title", field.Title), new XElement("type", field.Type),
                new XElement("value", field.Value), new XElement("guid", field.Guid),
                new XElement("termsetguid", field.TermSetGuid), new XElement("termstoreguid", field.TermStoreGuid)))));
        }
    }
}
