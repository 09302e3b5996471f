/*
 * Contract for a PowerShell runner that executes scripts either synchronously or as a task,
 * registers assemblies by name, by name plus path, by lists of names or as loaded Assembly
 * objects, and can stop a running execution.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace Qualeto.Connector.PowerSharp.PowerShellExtentions
{
    public interface IPowerShellEngine
    {
        Task<PowerShellResult> ExecuteAsync(string script);
        PowerShellResult Execute(string script);
        void RegisterAssembly(string assembly);
        void RegisterAssembly(string assembly, string path);
        void RegisterAssembly(IEnumerable<string> assembly);
        void RegisterAssembly(IEnumerable<Assembly> assesmbly);
        void StopPowerShellExecution();
    }
}
