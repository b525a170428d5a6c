// Stand-in for Mono.Linker's loading steps: the references of every loaded assembly, an
// assembly root, and the i18n assemblies to copy.
using System;
using Mono.Cecil;
using Unity.IL2CPP.Common;

namespace Mono.Linker.Steps
{
    public class LoadReferencesStep : IStep
    {
        public void Process(LinkContext context)
        {
            foreach (var assembly in context.GetAssemblies())
                context.ResolveReferences(assembly);
        }
    }

    /// <summary>A program is rooted at its entry point; a library keeps every type whole.</summary>
    public class ResolveFromAssemblyStep : IStep
    {
        public enum RootVisibility
        {
            Any
        }

        readonly string _file;

        public ResolveFromAssemblyStep(string file, RootVisibility visibility)
        {
            _file = file;
        }

        public void Process(LinkContext context)
        {
            var assembly = context.Resolve(_file);
            var entryPoint = assembly.EntryPoint;
            if (entryPoint != null)
            {
                context.Annotations.Mark(entryPoint.DeclaringType);
                context.Annotations.Mark(entryPoint);
                return;
            }
            foreach (var type in assembly.AllDefinedTypes())
            {
                context.Annotations.Mark(type);
                context.Annotations.SetPreserve(type, TypePreserve.All);
            }
        }
    }

    /// <summary>Loads I18N and the chosen I18N.* assemblies that the search directories hold, to be copied.</summary>
    public class LoadI18nAssemblies : IStep
    {
        readonly I18nAssemblies _assemblies;

        public LoadI18nAssemblies(I18nAssemblies assemblies)
        {
            _assemblies = assemblies;
        }

        public void Process(LinkContext context)
        {
            if (_assemblies == I18nAssemblies.None)
                return;
            Load(context, "I18N");
            foreach (I18nAssemblies set in Enum.GetValues(typeof(I18nAssemblies)))
            {
                if (set != I18nAssemblies.None && set != I18nAssemblies.All && _assemblies.HasFlag(set))
                    Load(context, "I18N." + set);
            }
        }

        static void Load(LinkContext context, string name)
        {
            try
            {
                context.Annotations.SetAction(context.Resolve(new AssemblyNameReference(name, null)), AssemblyAction.Copy);
            }
            catch (AssemblyResolutionException)
            {
                // An i18n assembly that no search directory holds is left out.
            }
        }
    }
}
