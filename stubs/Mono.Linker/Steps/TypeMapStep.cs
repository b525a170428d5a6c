// Stand-in for Mono.Linker's TypeMapStep: records which methods each virtual method overrides or
// implements, for the mark step.
using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP.Common;

namespace Mono.Linker.Steps
{
    public class TypeMapStep : BaseStep
    {
        protected override void ProcessAssembly(AssemblyDefinition assembly)
        {
            foreach (var type in assembly.AllDefinedTypes())
                MapType(type);
        }

        void MapType(TypeDefinition type)
        {
            foreach (var method in type.Methods)
            {
                foreach (var target in method.Overrides.Select(o => o.Resolve()).Where(t => t != null))
                    Annotations.AddOverride(target, method);
                if (!method.IsVirtual || method.IsNewSlot)
                    continue;
                for (var baseType = type.BaseType?.Resolve(); baseType != null; baseType = baseType.BaseType?.Resolve())
                {
                    foreach (var candidate in baseType.Methods.Where(m => m.IsVirtual && Matches(m, method)))
                        Annotations.AddOverride(candidate, method);
                }
            }

            // Each method of an interface that the type lists is implemented by a method of the
            // type or of one of its bases.
            foreach (var itf in type.Interfaces.Select(i => i.InterfaceType.Resolve()).Where(i => i != null))
            {
                foreach (var interfaceMethod in itf.Methods)
                {
                    for (var implementer = type; implementer != null; implementer = implementer.BaseType?.Resolve())
                    {
                        var found = implementer.Methods.Where(m => m.IsVirtual && Matches(m, interfaceMethod)).ToList();
                        found.ForEach(m => Annotations.AddOverride(interfaceMethod, m));
                        if (found.Count > 0)
                            break;
                    }
                }
            }
        }

        static bool Matches(MethodDefinition a, MethodDefinition b) => a.Name == b.Name && a.Parameters.Count == b.Parameters.Count;
    }
}
