// Stand-in for the host's ConnectorSettingsBase: a connector's settings XML, read and changed node by node
// and written back by GetSettingsXml after the derived class has put its lists into Root.
using System.Xml.Linq;
using Qualeto.CSCommon.Types;

namespace Qualeto.Connectors
{
    public abstract class ConnectorSettingsBase
    {
        private const string RootNode = "settings";

        protected ConnectorSettingsBase(string settings, string passphrase)
        {
            Passphrase = passphrase;
            Root = string.IsNullOrWhiteSpace(settings) ? new XElement(RootNode) : XElement.Parse(settings);
        }

        /// <summary>The key the maker's library uses for values it keeps encrypted.</summary>
        protected string Passphrase { get; }

        protected XElement Root { get; }

        protected string GetString(string name) => XElementBase.GetString(Root, name);

        protected bool GetBool(string name, bool defaultValue) => XElementBase.GetBool(Root, name) ?? defaultValue;

        protected void Set(string name, string value) => XElementBase.Set(Root, name, value);

        protected void Set(string name, bool value) => XElementBase.Set(Root, name, (bool?)value);

        protected void SetCData(string name, string value)
        {
            var node = GetNode(name);
            node.RemoveNodes();
            if (value != null) node.Add(new XCData(value));
        }

        /// <summary>The child node of Root, created when missing.</summary>
        protected XElement GetNode(string name)
        {
            var node = Root.Element(name);
            if (node == null)
            {
                node = new XElement(name);
                Root.Add(node);
            }
            return node;
        }

        protected virtual void AddSettingsToRoot()
        {
        }

        public string GetSettingsXml()
        {
            AddSettingsToRoot();
            return Root.ToString();
        }
    }
}
