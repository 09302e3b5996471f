// Stand-in for RoslynPad.Roslyn: RoslynHost keeps the script documents the editors open, with the
// references and imports they are given.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.CodeAnalysis;

namespace RoslynPad.Roslyn
{
    public interface IRoslynHost
    {
        RoslynHostReferences DefaultReferences { get; }
        DocumentId AddDocument(string text);
        void CloseDocument(DocumentId documentId);
    }

    public class RoslynHostReferences
    {
        private RoslynHostReferences(IEnumerable<string> imports, IEnumerable<string> assemblyReferences)
        {
            Imports = imports.ToList();
            AssemblyReferences = assemblyReferences.ToList();
        }

        public static RoslynHostReferences NamespaceDefault { get; } =
            new RoslynHostReferences(new[] { "System", "System.Linq", "System.Collections.Generic", "System.Threading.Tasks" }, new string[0]);

        public IReadOnlyList<string> Imports { get; }

        public IReadOnlyList<string> AssemblyReferences { get; }

        public RoslynHostReferences With(IEnumerable<MetadataReference> references = null, IEnumerable<string> imports = null,
            IEnumerable<Assembly> assemblies = null, IEnumerable<string> assemblyReferences = null, IEnumerable<Type> types = null)
        {
            var allTypes = (types ?? Enumerable.Empty<Type>()).ToList();
            return new RoslynHostReferences(
                Imports.Concat(imports ?? Enumerable.Empty<string>()).Concat(allTypes.Select(t => t.Namespace)).Distinct(),
                AssemblyReferences.Concat(assemblyReferences ?? Enumerable.Empty<string>())
                    .Concat((assemblies ?? Enumerable.Empty<Assembly>()).Concat(allTypes.Select(t => t.Assembly)).Select(a => a.Location))
                    .Concat((references ?? Enumerable.Empty<MetadataReference>()).Select(r => r.Display))
                    .Distinct());
        }
    }

    public class RoslynHost : IRoslynHost
    {
        private readonly ProjectId _projectId = ProjectId.CreateNewId();
        private readonly Dictionary<DocumentId, string> _documents = new Dictionary<DocumentId, string>();

        public RoslynHost(IEnumerable<Assembly> additionalAssemblies = null, RoslynHostReferences references = null)
        {
            AdditionalAssemblies = (additionalAssemblies ?? Enumerable.Empty<Assembly>()).ToList();
            DefaultReferences = references ?? RoslynHostReferences.NamespaceDefault;
        }

        public IReadOnlyList<Assembly> AdditionalAssemblies { get; }

        public RoslynHostReferences DefaultReferences { get; }

        /// <summary>
        /// A document is kept only as text under a new id, so no workspace, compilation, completion
        /// or diagnostics come from it, unlike the real RoslynHost.
        /// </summary>
        public DocumentId AddDocument(string text)
        {
            var id = DocumentId.CreateNewId(_projectId);
            _documents[id] = text;
            return id;
        }

        public void CloseDocument(DocumentId documentId)
        {
            if (documentId != null) _documents.Remove(documentId);
        }
    }
}
