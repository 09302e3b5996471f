/*
 * Process-wide delegates for logging and for question-based parsing; both fields are null until
 * some code assigns them.
 */
using System;
using System.Collections.Generic;
using Qualeto.Connector.PowerSharp.Models;
using Qualeto.Question.Models;

namespace Qualeto.Connector.PowerSharp.PowerSharpHelpers
{
    internal static class ScriptMetadata
    {
        public static Action<LogType, string> Logger;
        public static Func<string, List<ConnectorQuestion>, Dictionary<string, string>, string> Parser;
    }
}
