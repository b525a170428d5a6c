// Stand-in for Mono.Linker's closing steps: cleaning what the sweep left dangling, new module ids,
// and writing the output directory.
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP.Common;

namespace Mono.Linker.Steps
{
    /// <summary>Drops accessors, accessor-less properties and events, and overrides that the sweep removed.</summary>
    public class CleanStep : BaseStep
    {
        protected override void ProcessAssembly(AssemblyDefinition assembly)
        {
            if (Annotations.GetAction(assembly) != AssemblyAction.Link)
                return;
            foreach (var type in assembly.AllDefinedTypes())
            {
                foreach (var property in type.Properties.ToList())
                {
                    property.GetMethod = Kept(type, property.GetMethod);
                    property.SetMethod = Kept(type, property.SetMethod);
                    if (property.GetMethod == null && property.SetMethod == null)
                        type.Properties.Remove(property);
                }
                foreach (var evt in type.Events.ToList())
                {
                    evt.AddMethod = Kept(type, evt.AddMethod);
                    evt.RemoveMethod = Kept(type, evt.RemoveMethod);
                    evt.InvokeMethod = Kept(type, evt.InvokeMethod);
                    if (evt.AddMethod == null && evt.RemoveMethod == null && evt.InvokeMethod == null)
                        type.Events.Remove(evt);
                }
                foreach (var method in type.Methods)
                {
                    foreach (var target in method.Overrides.ToList())
                    {
                        var definition = target.Resolve();
                        if (definition != null && Annotations.GetAction(definition.Module.Assembly) == AssemblyAction.Link && !Annotations.IsMarked(definition))
                            method.Overrides.Remove(target);
                    }
                }
            }
        }

        static MethodDefinition Kept(TypeDefinition type, MethodDefinition accessor) => accessor != null && type.Methods.Contains(accessor) ? accessor : null;
    }

    public class RegenerateGuidStep : BaseStep
    {
        protected override void ProcessAssembly(AssemblyDefinition assembly)
        {
            if (Annotations.GetAction(assembly) == AssemblyAction.Link)
                assembly.MainModule.Mvid = Guid.NewGuid();
        }
    }

    /// <summary>Writes each Link assembly and copies each Copy assembly's file into the output directory.</summary>
    public class OutputStep : BaseStep
    {
        protected override void Process()
        {
            Directory.CreateDirectory(Context.OutputDirectory);
        }

        protected override void ProcessAssembly(AssemblyDefinition assembly)
        {
            var file = assembly.MainModule.FileName;
            var target = Path.Combine(Context.OutputDirectory, Path.GetFileName(file));
            switch (Annotations.GetAction(assembly))
            {
                case AssemblyAction.Link:
                    assembly.Write(target, GetWriterParameters(assembly));
                    break;
                // Only the assembly file itself is copied here, while Mono.Linker's OutputStep
                // also copies its symbol files and deletes the output file of a Delete assembly,
                // which this stub leaves in place.
                case AssemblyAction.Copy:
                    if (Path.GetFullPath(file) != Path.GetFullPath(target))
                        File.Copy(file, target, true);
                    break;
            }
        }

        /// <summary>Symbols are written where LinkSymbols is set and the module has them.</summary>
        protected virtual WriterParameters GetWriterParameters(AssemblyDefinition assembly)
        {
            return new WriterParameters { WriteSymbols = Context.LinkSymbols && assembly.MainModule.HasSymbols };
        }
    }
}
