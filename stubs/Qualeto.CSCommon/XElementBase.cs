// Stand-in for Qualeto.CSCommon's XElementBase: reads and writes the child elements of a settings node.
using System.Xml.Linq;

namespace Qualeto.CSCommon.Types
{
    public class XElementBase
    {
        public static void SetAttribute(XElement element, string name, string value)
        {
            element.SetAttributeValue(name, value);
        }

        /// <summary>The child element, or a new empty one (not added) when it is missing.</summary>
        public static XElement GetElement(XElement element, string name)
        {
            return element.Element(name) ?? new XElement(name);
        }

        public static string GetString(XElement element, string name)
        {
            return element.Element(name)?.Value;
        }

        public static int? GetInt(XElement element, string name)
        {
            return int.TryParse(GetString(element, name), out var value) ? value : (int?)null;
        }

        public static bool? GetBool(XElement element, string name)
        {
            var value = GetString(element, name);
            if (value == "yes") return true;
            if (value == "no") return false;
            return bool.TryParse(value, out var result) ? result : (bool?)null;
        }

        /// <summary>Sets the child element's value; null removes it, so that it reads back as missing.</summary>
        public static void Set(XElement element, string name, string value)
        {
            element.SetElementValue(name, value);
        }

        public static void Set(XElement element, string name, int? value)
        {
            element.SetElementValue(name, value);
        }

        public static void Set(XElement element, string name, bool? value)
        {
            element.SetElementValue(name, value == null ? null : value.Value ? "yes" : "no");
        }
    }
}
