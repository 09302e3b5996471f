/*
 * Instance wrapper around ScriptMetadataService. PowerShellEngine puts a new instance into every
 * runspace as the variable ScriptMetadataService, so scripts call these members on an object.
 * Every member forwards to static state, so all instances see the same values.
 */
using System.Collections.Generic;
using Qualeto.Connector.PowerSharp.Models;
using Qualeto.Question.Models;

namespace Qualeto.Connector.PowerSharp.PowerSharpHelpers;

public class ScriptMetadataServicePs
{
    public string DocumentName => ScriptMetadataService.DocumentName;
    public static Dictionary<string, string> DVmetadataValues => ScriptMetadataService.DVmetadataValues;
    public static List<ConnectorQuestion> QuestionList => ScriptMetadataConnector.QuestionList;

    public void Log(string message)
    {
        ScriptMetadataService.Log(message);
    }

    public void Debug(string message)
    {
        ScriptMetadataService.Debug(message);
    }

    public void Warning(string message)
    {
        ScriptMetadataService.Warning(message);
    }

    public void Error(string message)
    {
        ScriptMetadataService.Error(message);
    }

    public string ParseExpression(string tagName)
    {
        return ScriptMetadataService.ParseExpression(tagName);
    }
}
