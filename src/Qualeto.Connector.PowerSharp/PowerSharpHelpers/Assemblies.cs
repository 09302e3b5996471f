/*
 * Offers three lookups over .NET assemblies: the distinct non-empty namespaces of the types in an
 * assembly file, a list of names split line by line from an embedded resource, and the on-disk
 * path of a name in the global assembly cache. The path lookup goes through fusion.dll's COM cache
 * interface. The interop struct, interface and import class at the end serve only that cache
 * query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Qualeto.Connector.PowerSharp.Properties;

namespace Qualeto.Connector.PowerSharp.PowerSharpHelpers;

public static class Assemblies
{
    public static IEnumerable<string> GetNamespaces(string path)
    {
        // GetTypes loads every type in the file, so a type that cannot load makes the call throw
        // rather than return a partial list.
        return Assembly.LoadFrom(path).GetTypes().Select(t => t.Namespace).Where(n => !string.IsNullOrEmpty(n))
            .Distinct();
    }

    public static List<string> GetAssemblyNames()
    {
        return Resources.FrameworkAssemblies.Split(new[] {Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries)
            .ToList();
    }

    public static string QueryAssemblyInfo(string assemblyName)
    {
        if (assemblyName == null)
            throw new ArgumentException(Resources.INVALID_NAME, nameof(assemblyName));

        var assemblyInfo = new AssemblyInfo();
        // cchBuf tells the native call the capacity, in characters, of the path buffer, which is
        // prefilled with 1024 null characters on the next line.
        assemblyInfo.cchBuf = 1024;
        assemblyInfo.currentAssemblyPath = new string('\0', assemblyInfo.cchBuf);

        if (GacApi.CreateAssemblyCache(out var assemblyCache, 0) >= 0)
        {
            // With PreserveSig the raw HRESULT comes back, and any nonzero value, including not
            // found, makes the method return null.
            if (assemblyCache.QueryAssemblyInfo(1, assemblyName, ref assemblyInfo) != 0)
                return null;
        }
        else
        {
            return null;
        }

        return assemblyInfo.currentAssemblyPath;
    }

    internal struct AssemblyInfo
    {
        public int cbAssemblyInfo;
        public int assemblyFlags;
        public long assemblySizeInKB;

        [MarshalAs(UnmanagedType.LPWStr)] public string currentAssemblyPath;

        public int cchBuf;
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("e707dcde-d1cd-11d2-bab9-00c04f8eceae")]
    internal interface IAssemblyCache
    {
        /// <summary>
        /// The Dummy members only hold vtable slots so that QueryAssemblyInfo is called at its
        /// position in the native interface, so their order must not change.
        /// </summary>
        int Dummy1();

        [PreserveSig]
        int QueryAssemblyInfo(int flags,
            [MarshalAs(UnmanagedType.LPWStr)] string assemblyName,
            ref AssemblyInfo assemblyInfo);

        int Dummy2();
        int Dummy3();
        int Dummy4();
    }

    internal class GacApi
    {
        [DllImport("fusion.dll")]
        internal static extern int CreateAssemblyCache(out IAssemblyCache ppAsmCache, int reserved);
    }
}
