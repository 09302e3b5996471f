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
    private readonly InitialSessionState _state;
    private Pipeline _pipeline;
    private Runspace _runspace;
    private bool _iserror;

    public PowerShellEngine()
    {
        _state = InitialSessionState.CreateDefault();
    }

    public async Task<PowerShellResult> ExecuteAsync(string script)
    {
        _runspace = RunspaceFactory.CreateRunspace(_state);
        _runspace.Open();
        _runspace.SessionStateProxy.SetVariable("ScriptMetadataService", new ScriptMetadataServicePs());
        _pipeline = _runspace.CreatePipeline(script);
        _pipeline.Output.DataReady += HandleOutputDataReady;
        _pipeline.Error.DataReady += HandleErrorDataReady;
        await Task.Run(() =>
        {
            _pipeline.Invoke();
            _pipeline.Input.Close();
        });
        return new PowerShellResult
        {
            isError = _iserror,
            outputMessage = _outputMessage,
        };
    }

    public PowerShellResult Execute(string script)
    {
        _runspace = RunspaceFactory.CreateRunspace(_state);
        _runspace.Open();
        _runspace.SessionStateProxy.SetVariable("ScriptMetadataService", new ScriptMetadataServicePs());
        _pipeline = _runspace.CreatePipeline(script);
        _pipeline.Output.DataReady += HandleOutputDataReady;
        _pipeline.Error.DataReady += HandleErrorDataReady;
        _pipeline.Invoke();
        _pipeline.Input.Close();
        return new PowerShellResult
        {
            isError = _iserror,
            outputMessage = _outputMessage
        };
    }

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
        _state.Assemblies.Add(new SessionStateAssemblyEntry(assembly));
    }

    public void RegisterAssembly(string assembly, string path)
    {
        _state.Assemblies.Add(new SessionStateAssemblyEntry(assembly, path));
    }

    private void HandleErrorDataReady(object sender, EventArgs e)
    {
        var objects = sender as PipelineReader<object>;
        if (objects == null) return;
        while (objects.Count > 0)
        {
            _iserror = true;
            SetOutput(objects.Read().ToString());
        }
    }

    private void HandleOutputDataReady(object sender, EventArgs e)
    {
        var objects = sender as PipelineReader<PSObject>;
        if (objects == null) return;
        while (objects.Count > 0)
        {
            _iserror = false;
            SetOutput(objects.Read().ToString());
        }
    }

    private void SetOutput(string outputScript)
    {
        _outputMessage = outputScript;
    }

    public void StopPowerShellExecution()
    {
        _pipeline?.StopAsync();
    }
}
