// Stand-in for Mono.Linker's AssemblyResolver: a Cecil assembly resolver with a cache by simple
// name and an ordered list of search directories.
using System;
using System.Collections.Generic;
using Mono.Cecil;

namespace Mono.Linker
{
    public abstract class AssemblyResolver : IAssemblyResolver
    {
        readonly List<string> _directories = new List<string>();

        protected Dictionary<string, AssemblyDefinition> AssemblyCache { get; } = new Dictionary<string, AssemblyDefinition>(StringComparer.OrdinalIgnoreCase);

        public void AddSearchDirectory(string directory)
        {
            if (!_directories.Contains(directory))
                _directories.Add(directory);
        }

        public string[] GetSearchDirectories() => _directories.ToArray();

        /// <summary>
        /// This is left to the subclass here; Mono.Linker's own resolver searches its directories
        /// and caches each assembly it finds.
        /// </summary>
        public abstract AssemblyDefinition Resolve(AssemblyNameReference name);

        public abstract AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters);

        public virtual AssemblyDefinition CacheAssembly(AssemblyDefinition assembly)
        {
            AssemblyCache[assembly.Name.Name] = assembly;
            return assembly;
        }

        public void Dispose()
        {
            foreach (var assembly in AssemblyCache.Values)
                assembly.Dispose();
            AssemblyCache.Clear();
        }
    }
}
