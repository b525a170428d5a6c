// Stand-in for the Unity.IL2CPP.Common resolver interfaces and its metadata resolver: what the
// linker's resolver and link context implement, and a Cecil resolver that answers null where an
// assembly is missing.
using System.Collections.Generic;
using Mono.Cecil;
using NiceIO;

namespace Unity.IL2CPP.Common
{
    public interface IAssemblyResolver : Mono.Cecil.IAssemblyResolver
    {
        IEnumerable<NPath> GetSearchDirectories();
    }

    public interface IAssemblyLoader
    {
        AssemblyDefinition Load(string name);
    }

    /// <summary>Resolves as Cecil does, but a member whose assembly cannot be found resolves to null.</summary>
    public class WindowsRuntimeAwareMetadataResolver : MetadataResolver
    {
        public WindowsRuntimeAwareMetadataResolver(IAssemblyResolver resolver) : base(resolver)
        {
        }

        public override TypeDefinition Resolve(TypeReference type)
        {
            try
            {
                return base.Resolve(type);
            }
            catch (AssemblyResolutionException)
            {
                return null;
            }
        }
    }
}
