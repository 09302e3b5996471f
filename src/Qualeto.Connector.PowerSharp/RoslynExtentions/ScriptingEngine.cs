/*
 * Compiles and runs C# script text with Roslyn scripting, using one ScriptOptions value that the
 * reference and import methods replace step by step. Compilation errors come back as CompilerError
 * entries in a ScriptResult rather than as exceptions. Runtime exceptions from the script pass
 * through to the caller. DefaultReferences, called by the constructor and by Reset, restores the
 * stock options plus this library's helper assembly and imports, dropping anything added since.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Qualeto.Connector.PowerSharp.PowerSharpHelpers;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.CodeAnalysis.CSharp.Scripting;

namespace Qualeto.Connector.PowerSharp.RoslynExtentions;

public class ScriptingEngine : IScriptingEngine
{
    /// <summary>
    /// ScriptOptions is immutable: each Add call returns a new value, which is why every method
    /// reassigns this field.
    /// </summary>
    private ScriptOptions _scriptOption = ScriptOptions.Default;

    public ScriptingEngine()
    {
        DefaultReferences();
    }

    public void Reset()
    {
        DefaultReferences();
    }

    public async Task<ScriptResult> ExecuteAsync(string script, object globals = null, Type globalType = null,
        CancellationToken token = default)
    {
        try
        {
            // Evaluates with the given globals object and type, so the script can read the members
            // of globals as top-level names.
            object result = await CSharpScript.EvaluateAsync(script, _scriptOption, globals, globalType, token);
            return new ScriptResult
            {
                ReturnValue = result
            };
        }
        catch (CompilationErrorException exception)
        {

            return FromCompilationException(exception);
        }
        finally
        {
            // A full collection, requested as non-blocking, runs after every evaluation, whether
            // it returned, failed to compile or threw.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Default, false);
        }
    }


    public ScriptResult Execute(string script, CancellationToken token)
    {
        try
        {
            // No globals are passed here, and the calling thread blocks until the script finishes;
            // the return value is that of the script's last expression.
            ScriptState<object> result = CSharpScript.RunAsync(script, _scriptOption, cancellationToken: token)
                .GetAwaiter()
                .GetResult();
            return new ScriptResult
            {
                ReturnValue = result.ReturnValue
            };
        }
        catch (CompilationErrorException exception)
        {
            return FromCompilationException(exception);
        }
        finally
        {
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Default, false);
        }
    }


    public ScriptResult Compile(string code)
    {
        try
        {
            // The script is only compiled, not run. Only error-severity diagnostics count, so a
            // script with just warnings yields an empty CompilerErrors array.
            var result = CSharpScript.Create(code, _scriptOption).GetCompilation().GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error).ToList();
            if (result.Any())
            {
                return new ScriptResult
                {
                    CompilerErrors = result.Select(e => new CompilerError
                        { Text = e.ToString(), SourceSpan = new(e.Location.SourceSpan.Start, e.Location.SourceSpan.Length) }).ToArray()
                };
            }
            return new ScriptResult();
        }
        catch (CompilationErrorException exception)
        {
            return FromCompilationException(exception);
        }
    }

    public void ImportNamespace(string ns)
    {
        _scriptOption = _scriptOption.AddImports(ns);
    }

    public void ImportNamespace(IEnumerable<string> ns)
    {
        _scriptOption = _scriptOption.AddImports(ns);
    }

    public void AddReference(Assembly asm)
    {
        _scriptOption = _scriptOption.AddReferences(asm);
    }

    public void AddReference(IEnumerable<Assembly> asm)
    {
        _scriptOption = _scriptOption.AddReferences(asm);
    }

    public void AddReference(IEnumerable<string> asm)
    {
        _scriptOption = _scriptOption.AddReferences(asm);
    }

    public void AddReference(string path)
    {
        _scriptOption = _scriptOption.AddReferences(path);
    }

    public void Terminate(CancellationTokenSource cancellationToken)
    {
        // A null source is ignored, and the source is disposed right after cancelling, so the
        // caller must not reuse it.
        cancellationToken?.Cancel();
        cancellationToken?.Dispose();
    }

    /// <summary>
    /// Keeps every diagnostic from the exception, whatever its severity, copying each span's start
    /// and length into a new TextSpan.
    /// </summary>
    private static ScriptResult FromCompilationException(CompilationErrorException ex) => new ScriptResult
    {
        CompilerErrors = ex.Diagnostics
            .Select(e => new CompilerError
                { Text = e.ToString(), SourceSpan = new(e.Location.SourceSpan.Start, e.Location.SourceSpan.Length) })
            .ToArray()
    };

    public void DefaultReferences()
    {
        _scriptOption = ScriptOptions.Default;
        // Importing the helper namespace lets scripts call ScriptMetadataService members without
        // qualification.
        _scriptOption = _scriptOption.AddReferences(typeof(ScriptMetadataService).Assembly).AddImports("Qualeto.Connector.PowerSharp.PowerSharpHelpers", "System.Threading");
    }
}
