/*
 * Runs PowerShell script text in a fresh runspace for each call, built from one
 * InitialSessionState that the RegisterAssembly calls extend, and reports an error flag plus a
 * single message. Each run sets the ScriptMetadataService variable, invokes the script, and
 * disposes the pipeline and runspace even when invocation throws. Output and error records arrive
 * through DataAdded handlers that overwrite one shared field, so the result carries only the last
 * message, and an error wins over later output. Run state lives in fields, so an instance handles
 * one run at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Threading.Tasks;
using Qualeto.Connector.PowerSharp.PowerSharpHelpers;

namespace Qualeto.Connector.PowerSharp.PowerShellExtentions;

public class PowerShellEngine : IPowerShellEngine
{
    private string _outputMessage;
    /// <summary>
    /// Shared by every later run: assemblies added here apply to the runspaces created afterwards.
    /// </summary>
    private readonly InitialSessionState _state;
    private PowerShell _pipeline;
    private Runspace _runspace;
    private bool _iserror;

    public PowerShellEngine()
    {
        _state = InitialSessionState.CreateDefault();
    }

    public async Task<PowerShellResult> ExecuteAsync(string script)
    {
        // Both fields must be reset before the run, because the handlers only ever set them.
        _iserror = false;
        _outputMessage = null;
        _runspace = RunspaceFactory.CreateRunspace(_state);
        _runspace.Open();
        _runspace.SessionStateProxy.SetVariable("ScriptMetadataService", new ScriptMetadataServicePs());
        _pipeline = PowerShell.Create();
        _pipeline.Runspace = _runspace;
        _pipeline.AddScript(script);
        var output = new PSDataCollection<PSObject>();
        output.DataAdded += HandleOutputDataReady;
        _pipeline.Streams.Error.DataAdded += HandleErrorDataReady;
        try
        {
            // The blocking Invoke runs on a thread-pool thread, so the awaiting caller's thread is
            // not held.
            await Task.Run(() =>
            {
                _pipeline.Invoke(null, output);
            });
        }
        finally
        {
            _pipeline.Dispose();
            _runspace.Dispose();
        }
        return new PowerShellResult
        {
            isError = _iserror,
            outputMessage = _outputMessage,
        };
    }

    public PowerShellResult Execute(string script)
    {
        _iserror = false;
        _outputMessage = null;
        _runspace = RunspaceFactory.CreateRunspace(_state);
        _runspace.Open();
        _runspace.SessionStateProxy.SetVariable("ScriptMetadataService", new ScriptMetadataServicePs());
        _pipeline = PowerShell.Create();
        _pipeline.Runspace = _runspace;
        _pipeline.AddScript(script);
        var output = new PSDataCollection<PSObject>();
        output.DataAdded += HandleOutputDataReady;
        _pipeline.Streams.Error.DataAdded += HandleErrorDataReady;
        try
        {
            _pipeline.Invoke(null, output);
        }
        finally
        {
            _pipeline.Dispose();
            _runspace.Dispose();
        }
        return new PowerShellResult
        {
            isError = _iserror,
            outputMessage = _outputMessage
        };
    }

    /// <summary>
    /// Each path is registered under its file name without the extension; for example,
    /// C:\lib\Foo.dll is registered as Foo.
    /// </summary>
    public void RegisterAssembly(IEnumerable<string> assembly)
    {
        foreach (var filename in assembly)
            _state.Assemblies.Add(
                new SessionStateAssemblyEntry(Path.GetFileNameWithoutExtension(filename), filename));
    }

    public void RegisterAssembly(IEnumerable<Assembly> assembly)
    {
        foreach (var asm in assembly)
            _state.Assemblies.Add(new SessionStateAssemblyEntry(asm.FullName, asm.Location));
    }

    public void RegisterAssembly(string assembly)
    {
        // Registers the assembly by name only, with no path.
        _state.Assemblies.Add(new SessionStateAssemblyEntry(assembly));
    }

    public void RegisterAssembly(string assembly, string path)
    {
        _state.Assemblies.Add(new SessionStateAssemblyEntry(assembly, path));
    }

    private void HandleErrorDataReady(object sender, DataAddedEventArgs e)
    {
        var objects = sender as PSDataCollection<ErrorRecord>;
        if (objects == null) return;
        // Once set, the flag stays true for the rest of the run and stops HandleOutputDataReady
        // from replacing the error text.
        _iserror = true;
        SetOutput(objects[e.Index].ToString());
    }

    private void HandleOutputDataReady(object sender, DataAddedEventArgs e)
    {
        var objects = sender as PSDataCollection<PSObject>;
        if (objects == null || _iserror) return;
        // Each new output object replaces the previous one, so only the last object's string form
        // is returned.
        SetOutput(objects[e.Index].ToString());
    }

    private void SetOutput(string outputScript)
    {
        _outputMessage = outputScript;
    }

    public void StopPowerShellExecution()
    {
        // Requests an asynchronous stop of the current or most recent pipeline, and does nothing
        // before the first run.
        _pipeline?.BeginStop(null, null);
    }
}
