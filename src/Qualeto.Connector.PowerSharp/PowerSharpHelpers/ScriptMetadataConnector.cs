/*
 * Holds the current document's name, metadata values and questions in settable statics, which
 * ScriptMetadataService exposes read-only.
 */
using System.Collections.Generic;
using Qualeto.Question.Models;

namespace Qualeto.Connector.PowerSharp.PowerSharpHelpers;

internal static class ScriptMetadataConnector
{
    public static string DocumentName { get; set; }
    public static Dictionary<string, string> DVmetadataValues { get; set; }
    public static List<ConnectorQuestion> QuestionList { get; set; }
}
