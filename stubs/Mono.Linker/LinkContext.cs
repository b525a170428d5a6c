// Stand-in for Mono.Linker's LinkContext: the state of one linking run, which loads assemblies
// through the resolver and gives each an action the first time it is seen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker
{
    public class LinkContext : IDisposable
    {
        public LinkContext(Pipeline pipeline, AssemblyResolver resolver, ReaderParameters readerParameters, AnnotationStore annotations)
        {
            Pipeline = pipeline;
            Resolver = resolver;
            ReaderParameters = readerParameters;
            Annotations = annotations;
        }

        public Pipeline Pipeline { get; }
        public AssemblyResolver Resolver { get; }
        public ReaderParameters ReaderParameters { get; }
        public AnnotationStore Annotations { get; }
        public string OutputDirectory { get; set; }
        public AssemblyAction CoreAction { get; set; }
        public AssemblyAction UserAction { get; set; }
        public Dictionary<string, AssemblyAction> Actions { get; } = new Dictionary<string, AssemblyAction>(StringComparer.OrdinalIgnoreCase);
        public bool LinkSymbols { get; set; }
        public bool KeepTypeForwarderOnlyAssemblies { get; set; }

        /// <summary>An existing file is read from its path; any other string is resolved as an assembly name.</summary>
        public AssemblyDefinition Resolve(string name)
        {
            if (!File.Exists(name))
                return Resolve(AssemblyNameReference.Parse(name));
            var assembly = Resolver.CacheAssembly(AssemblyDefinition.ReadAssembly(name, ReaderParameters));
            return Loaded(assembly);
        }

        public AssemblyDefinition Resolve(IMetadataScope scope)
        {
            var name = scope is ModuleDefinition module ? module.Assembly.Name : (AssemblyNameReference)scope;
            return Loaded(Resolver.Resolve(name, ReaderParameters));
        }

        AssemblyDefinition Loaded(AssemblyDefinition assembly)
        {
            if (SeenFirstTime(assembly))
            {
                SafeReadSymbols(assembly);
                SetAction(assembly);
            }
            return assembly;
        }

        /// <summary>The loaded assembly of that simple or full name, else the one that the resolver finds.</summary>
        internal AssemblyDefinition ResolveByName(string name)
        {
            var reference = AssemblyNameReference.Parse(name);
            return GetAssemblies().FirstOrDefault(a => a.Name.Name == reference.Name) ?? Resolve(reference);
        }

        protected bool SeenFirstTime(AssemblyDefinition assembly) => !Annotations.HasAction(assembly);

        public virtual void SafeReadSymbols(AssemblyDefinition assembly)
        {
            if (!LinkSymbols || assembly.MainModule.HasSymbols)
                return;
            try
            {
                assembly.MainModule.ReadSymbols();
            }
            catch (Exception)
            {
                // An assembly without readable symbols is linked without them.
            }
        }

        protected void SetAction(AssemblyDefinition assembly)
        {
            var name = assembly.Name.Name;
            if (!Actions.TryGetValue(name, out var action))
                action = IsCore(name) ? CoreAction : UserAction;
            Annotations.SetAction(assembly, action);
        }

        static bool IsCore(string name)
        {
            return name == "mscorlib" || name == "netstandard" || name.StartsWith("System")
                || name.StartsWith("Mono.") || name.StartsWith("Microsoft.");
        }

        public virtual ICollection<AssemblyDefinition> ResolveReferences(AssemblyDefinition assembly)
        {
            return assembly.MainModule.AssemblyReferences.Select(reference => Resolve(reference)).ToList();
        }

        public virtual AssemblyDefinition[] GetAssemblies() => Annotations.GetAssemblies().ToArray();

        /// <summary>"Namespace.Type, Assembly": that type of an assembly already loaded, else null.</summary>
        public TypeDefinition GetType(string fullName)
        {
            // A name with no comma throws here because parts[1] is missing. This stub also finds
            // only assemblies already loaded, whereas Mono.Linker's GetType searches every loaded
            // assembly for such a name and resolves a named assembly that is not loaded yet.
            var parts = fullName.Split(',');
            var assembly = GetAssemblies().FirstOrDefault(a => a.Name.Name == parts[1].Trim());
            return assembly?.MainModule.GetType(parts[0].Trim());
        }

        public void Dispose()
        {
            Annotations.DisposeSymbolReaders();
            Resolver.Dispose();
        }
    }
}
