// Stand-in for Mono.Linker's SweepStep: removes from each Link assembly what the mark step left
// unmarked, and drops the Link assemblies that nothing kept.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Collections.Generic;

namespace Mono.Linker.Steps
{
    public class SweepStep : BaseStep
    {
        protected override void ProcessAssembly(AssemblyDefinition assembly)
        {
            if (Annotations.GetAction(assembly) != AssemblyAction.Link)
                return;
            if (!Annotations.IsMarked(assembly))
            {
                var facade = assembly.MainModule.HasExportedTypes && assembly.MainModule.Types.All(t => t.Name == "<Module>");
                Annotations.SetAction(assembly, facade && Context.KeepTypeForwarderOnlyAssemblies ? AssemblyAction.Copy : AssemblyAction.Delete);
                return;
            }
            foreach (var module in assembly.Modules)
                SweepTypes(module.Types);
        }

        void SweepTypes(Collection<TypeDefinition> types)
        {
            foreach (var type in types.ToList())
            {
                if (!Annotations.IsMarked(type) && type.Name != "<Module>")
                {
                    types.Remove(type);
                    continue;
                }
                SweepTypes(type.NestedTypes);
                Sweep(type.Methods);
                Sweep(type.Fields);
                Sweep(type.Properties);
                Sweep(type.Events);
                foreach (var itf in type.Interfaces.ToList())
                {
                    var definition = itf.InterfaceType.Resolve();
                    if (definition != null && !Annotations.IsMarked(definition))
                        type.Interfaces.Remove(itf);
                }
            }
        }

        void Sweep<T>(Collection<T> members) where T : IMetadataTokenProvider
        {
            foreach (var member in members.Where(m => !Annotations.IsMarked(m)).ToList())
                members.Remove(member);
        }

        /// <summary>References that went through an assembly that is not written point at the assembly that defines the type.</summary>
        protected override void EndProcess()
        {
            var dropped = new HashSet<string>(Context.GetAssemblies().Where(a => Annotations.GetAction(a) == AssemblyAction.Delete).Select(a => a.Name.Name));
            if (dropped.Count == 0)
                return;
            foreach (var module in Context.GetAssemblies().Where(a => Annotations.GetAction(a) == AssemblyAction.Link).SelectMany(a => a.Modules))
            {
                foreach (var reference in module.GetTypeReferences().Where(r => r.DeclaringType == null && r.Scope is AssemblyNameReference name && dropped.Contains(name.Name)))
                {
                    var definition = reference.Resolve();
                    if (definition != null && !dropped.Contains(definition.Module.Assembly.Name.Name))
                        reference.Scope = ReferenceTo(module, definition.Module.Assembly.Name);
                }
                foreach (var name in module.AssemblyReferences.Where(r => dropped.Contains(r.Name)).ToList())
                    module.AssemblyReferences.Remove(name);
            }
        }

        static AssemblyNameReference ReferenceTo(ModuleDefinition module, AssemblyNameDefinition name)
        {
            var reference = module.AssemblyReferences.FirstOrDefault(r => r.Name == name.Name);
            if (reference == null)
                module.AssemblyReferences.Add(reference = new AssemblyNameReference(name.Name, name.Version) { PublicKeyToken = name.PublicKeyToken, Culture = name.Culture });
            return reference;
        }
    }
}
