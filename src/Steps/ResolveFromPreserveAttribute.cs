/*
 * Keeps code tagged with an attribute named PreserveAttribute or derived from one. When a type or
 * its assembly carries it, the type, its nested types and their parameterless constructors are
 * marked; tagged methods, fields and properties are marked one by one in every type, nested ones
 * included. An assembly-level attribute therefore keeps every type of its main module.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro.Steps
{
    class ResolveFromPreserveAttribute : ResolveStep
    {
        public ResolveFromPreserveAttribute()
        {
        }

        public override void Process(LinkContext context)
        {
            foreach (var assemblyDefinition in context.GetAssemblies())
            {
                var assemblyHasPreserveAttribute = HasPreserveAttribute(assemblyDefinition);
                foreach (var type in assemblyDefinition.MainModule.Types)
                    ProcessType(type, context, assemblyHasPreserveAttribute);
            }
        }

        void ProcessType(TypeDefinition type, LinkContext context, bool assemblyHasPreserveAttribute)
        {
            if (HasPreserveAttribute(type) || assemblyHasPreserveAttribute)
                MarkTypeForPreserveAttribute(type, context);

            MarkMethods(context, type.Methods.Where(HasPreserveAttribute));
            MarkFields(context, type.Fields.Where(HasPreserveAttribute));
            MarkProperties(context, type.Properties.Where(HasPreserveAttribute));

            foreach (var nestedType in type.NestedTypes)
                ProcessType(nestedType, context, assemblyHasPreserveAttribute);
        }

        protected void MarkDefaultConstructor(TypeDefinition type, LinkContext context)
        {
            if (type == null || !type.HasMethods)
                return;

            MarkMethodsIf(context, type.Methods, method =>
                method.IsConstructor && !method.IsStatic && !method.HasParameters);
        }

        /// <summary>
        /// Nested types of a preserved type are marked here even if they carry no attribute of
        /// their own.
        /// </summary>
        void MarkTypeForPreserveAttribute(TypeDefinition type, LinkContext context)
        {
            context.Annotations.Mark(type);

            MarkDefaultConstructor(type, context);

            foreach (var nestedType in type.NestedTypes)
                MarkTypeForPreserveAttribute(nestedType, context);
        }

        static bool HasPreserveAttribute(ICustomAttributeProvider provider)
        {
            return provider.CustomAttributes.Any(c => IsPreserveAttribute(c.AttributeType));
        }

        /// <summary>
        /// A type in any namespace matches by simple name; otherwise the base chain is followed.
        /// For MyKeepAttribute : PreserveAttribute, the name misses, the type resolves, and its
        /// base matches. An unresolvable type yields false instead of throwing.
        /// </summary>
        public static bool IsPreserveAttribute(TypeReference attributeType)
        {
            if (attributeType.Name == "PreserveAttribute")
                return true;

            var type = attributeType.Resolve();
            if (type == null)
                return false;

            var baseType = type.BaseType;
            return baseType != null && IsPreserveAttribute(baseType);
        }
    }
}
