/*
 * Public read-only facade over the ScriptMetadataConnector statics. It adds logging and expression
 * parsing that forward to the delegates on ScriptMetadata. Each log method maps to one LogType and
 * does nothing while no logger is set.
 */
using System.Collections.Generic;
using Qualeto.Connector.PowerSharp.Models;
using Qualeto.Question.Models;

namespace Qualeto.Connector.PowerSharp.PowerSharpHelpers;

public static class ScriptMetadataService
{
    public static string DocumentName => ScriptMetadataConnector.DocumentName;
    public static Dictionary<string, string> DVmetadataValues => ScriptMetadataConnector.DVmetadataValues;
    public static List<ConnectorQuestion> QuestionList => ScriptMetadataConnector.QuestionList;

    public static void Log(string message)
    {
        ScriptMetadata.Logger?.Invoke(LogType.Info, message);
    }

    public static void Debug(string message)
    {
        ScriptMetadata.Logger?.Invoke(LogType.Debug, message);
    }

    public static void Warning(string message)
    {
        ScriptMetadata.Logger?.Invoke(LogType.Warning, message);
    }

    public static void Error(string message)
    {
        ScriptMetadata.Logger?.Invoke(LogType.Error, message);
    }

    /// <summary>
    /// Passes the tag, together with the current questions and metadata values, to the parser, and
    /// returns null while no parser is set.
    /// </summary>
    public static string ParseExpression(string tagName)
    {
        return ScriptMetadata.Parser?.Invoke(tagName, QuestionList, DVmetadataValues);
    }
}
