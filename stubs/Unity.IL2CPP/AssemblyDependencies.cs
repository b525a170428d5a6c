// Stand-in for Unity.IL2CPP's assembly dependency service: every assembly that one references,
// directly or through others, each after the assemblies that it references.
using System.Collections.Generic;
using Mono.Cecil;

namespace Unity.IL2CPP.IoCServices
{
    public interface IAssemblyDependencies
    {
        IEnumerable<AssemblyDefinition> GetReferencedAssembliesFor(AssemblyDefinition assembly);
    }
}

namespace Unity.IL2CPP
{
    public class AssemblyDependenciesComponent : IoCServices.IAssemblyDependencies
    {
        public IEnumerable<AssemblyDefinition> GetReferencedAssembliesFor(AssemblyDefinition assembly)
        {
            var ordered = new List<AssemblyDefinition>();
            var seen = new HashSet<string> { assembly.Name.Name };
            Visit(assembly, seen, ordered);
            return ordered;
        }

        static void Visit(AssemblyDefinition assembly, HashSet<string> seen, List<AssemblyDefinition> ordered)
        {
            foreach (var module in assembly.Modules)
            {
                foreach (var reference in module.AssemblyReferences)
                {
                    if (!seen.Add(reference.Name))
                        continue;
                    var referenced = module.AssemblyResolver.Resolve(reference);
                    Visit(referenced, seen, ordered);
                    ordered.Add(referenced);
                }
            }
        }
    }
}
