/*
 * Puts a cache keyed by simple name in front of directory resolution and adapts the resolver to
 * the Common IAssemblyResolver interface. Because the key is only the name, assemblies that differ
 * only in version share one entry.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.IL2CPP.Common;
using Mono.Cecil;
using NiceIO;

namespace AlreTro
{
    public class UnityAssemblyResolver : LocalDirectoryAssemblyResolver, Unity.IL2CPP.Common.IAssemblyResolver
    {
        public UnityAssemblyResolver() : base()
        {

        }

        public override AssemblyDefinition Resolve (AssemblyNameReference name, ReaderParameters parameters)
        {
            AssemblyDefinition assembly;
            if (!AssemblyCache.TryGetValue(name.Name, out assembly))
            {
                // Base resolution throws when nothing is found, so failed lookups are never cached
                // and are retried on the next call.
                assembly = base.Resolve(name, parameters);
                AssemblyCache.Add(name.Name, assembly);
            }
            return assembly;
        }

        public override AssemblyDefinition CacheAssembly(AssemblyDefinition assembly)
        {
            AssemblyDefinition existingAssembly;
            if (AssemblyCache.TryGetValue (assembly.Name.Name, out existingAssembly))
                return existingAssembly;

            AssemblyCache.Add (assembly.Name.Name, assembly);
            // The assembly's folder becomes a search directory, so assemblies stored next to it
            // can resolve too.
            AddSearchDirectory(Path.GetDirectoryName(assembly.MainModule.FileName));

            return assembly;
        }

        public bool IsAssemblyCached(AssemblyNameReference assemblyName)
        {
            return AssemblyCache.ContainsKey(assemblyName.Name);
        }

        IEnumerable<NPath> Unity.IL2CPP.Common.IAssemblyResolver.GetSearchDirectories()
        {
            return base.GetSearchDirectories().Select(d => new NPath(d));
        }

        public AssemblyNameReference ResolveName (AssemblyNameReference name)
        {
            if (name.IsWindowsRuntime)
                return name;
            else
            {
                // base.Resolve calls the virtual two-argument Resolve, so this lookup still goes
                // through the cache above. Windows Runtime names are returned without any lookup.
                return base.Resolve(name).Name;
            }
        }
    }
}
