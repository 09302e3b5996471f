/*
 * A named kind of script together with the file extensions it covers.
 */
namespace Qualeto.Connector.PowerSharp.Models
{
    public class ScriptType
    {
        public string Name { get; set; }
        public string[] Extentions { get; set; }
    }
}
