/*
 * Contract for a script engine that compiles or runs scripts, imports namespaces, adds references
 * by Assembly, by path or by lists of either, and can be reset.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Qualeto.Connector.PowerSharp.RoslynExtentions
{
    public interface IScriptingEngine
    {
        void Reset();
        /// <summary>
        /// Only the async run accepts globals and their type; Execute requires a token, and Compile
        /// takes neither.
        /// </summary>
        Task<ScriptResult> ExecuteAsync(string script, object globals = null, Type globalType = null, CancellationToken token = default);
        ScriptResult Execute(string script, CancellationToken token);
        ScriptResult Compile(string script);

        void ImportNamespace(string ns);
        void ImportNamespace(IEnumerable<string> ns);

        void AddReference(Assembly asm);
        void AddReference(IEnumerable<Assembly> asm);
        void AddReference(IEnumerable<string> asm);
        void AddReference(string path);

        /// <summary>
        /// Terminate receives the token source itself rather than a token, so an implementation can
        /// trigger the cancellation and not just observe it.
        /// </summary>
        void Terminate(CancellationTokenSource cancellationToken);
    }
}
