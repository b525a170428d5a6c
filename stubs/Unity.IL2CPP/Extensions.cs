// Stand-in for the Unity.IL2CPP.Common extension methods that walk types: every defined type of
// an assembly or module, and whether a type derives from another.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Unity.IL2CPP.Common
{
    public static class CecilExtensions
    {
        public static IEnumerable<TypeDefinition> AllDefinedTypes(this AssemblyDefinition assembly)
        {
            return assembly.Modules.SelectMany(m => m.AllDefinedTypes());
        }

        public static IEnumerable<TypeDefinition> AllDefinedTypes(this ModuleDefinition module)
        {
            return module.Types.SelectMany(WithNested);
        }

        static IEnumerable<TypeDefinition> WithNested(TypeDefinition type)
        {
            return new[] { type }.Concat(type.NestedTypes.SelectMany(WithNested));
        }

        /// <summary>True when baseType is on the type's base chain, or among its interfaces where asked.</summary>
        public static bool DerivesFrom(this TypeReference type, TypeReference baseType, bool checkInterfaces)
        {
            for (var definition = type.Resolve(); definition != null; definition = definition.BaseType?.Resolve())
            {
                if (definition.BaseType != null && TypeReferenceEqualityComparer.AreEqual(definition.BaseType, baseType, TypeComparisonMode.Exact))
                    return true;
                if (checkInterfaces && definition.Interfaces.Any(i => TypeReferenceEqualityComparer.AreEqual(i.InterfaceType, baseType, TypeComparisonMode.Exact)))
                    return true;
            }
            return false;
        }
    }
}
