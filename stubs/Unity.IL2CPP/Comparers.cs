// Stand-in for the Unity.IL2CPP.Common comparers of type and method references: equal when they
// name the same type, or the same method of the same type with the same signature.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Unity.IL2CPP.Common
{
    public enum TypeComparisonMode
    {
        Exact
    }

    public class TypeReferenceEqualityComparer : IEqualityComparer<TypeReference>
    {
        public bool Equals(TypeReference x, TypeReference y) => AreEqual(x, y, TypeComparisonMode.Exact);

        public int GetHashCode(TypeReference obj) => obj.FullName.GetHashCode();

        public static bool AreEqual(TypeReference a, TypeReference b, TypeComparisonMode mode)
        {
            if (a == null || b == null)
                return a == b;
            return a.FullName == b.FullName && AssemblyNameOf(a) == AssemblyNameOf(b);
        }

        static string AssemblyNameOf(TypeReference type)
        {
            var scope = type.GetElementType().Scope;
            return scope is ModuleDefinition module ? module.Assembly?.Name.Name : (scope as AssemblyNameReference)?.Name;
        }
    }

    public class MethodReferenceComparer : IEqualityComparer<MethodReference>
    {
        public bool Equals(MethodReference x, MethodReference y)
        {
            return TypeReferenceEqualityComparer.AreEqual(x.DeclaringType, y.DeclaringType, TypeComparisonMode.Exact)
                && AreSignaturesEqual(x, y, TypeComparisonMode.Exact);
        }

        public int GetHashCode(MethodReference obj) => obj.DeclaringType.FullName.GetHashCode() ^ obj.Name.GetHashCode();

        /// <summary>Name, return type, parameter types, generic arity, instance or static.</summary>
        public static bool AreSignaturesEqual(MethodReference x, MethodReference y, TypeComparisonMode mode)
        {
            return x.Name == y.Name && x.HasThis == y.HasThis
                && Unity.IL2CPP.Metadata.VirtualMethodResolution.MethodSignaturesMatchIgnoreStaticness(x, y);
        }
    }
}

namespace Unity.IL2CPP.Metadata
{
    using Unity.IL2CPP.Common;

    public static class VirtualMethodResolution
    {
        public static bool MethodSignaturesMatchIgnoreStaticness(MethodReference a, MethodReference b)
        {
            return a.GenericParameters.Count == b.GenericParameters.Count
                && TypeReferenceEqualityComparer.AreEqual(a.ReturnType, b.ReturnType, TypeComparisonMode.Exact)
                && a.Parameters.Count == b.Parameters.Count
                && a.Parameters.Zip(b.Parameters, (p, q) => TypeReferenceEqualityComparer.AreEqual(p.ParameterType, q.ParameterType, TypeComparisonMode.Exact)).All(same => same);
        }
    }
}
