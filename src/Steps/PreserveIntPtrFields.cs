/*
 * Marks every IntPtr-typed field, plus the IntPtr type itself, in already-marked top-level types
 * whose namespace starts with UnityEngine or UnityEditor, then in all types nested inside them.
 * Only the top-level type is checked for namespace and mark state; nested types are walked
 * regardless of either.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro.Steps
{
    public class PreserveIntPtrFields : ResolveStep
    {
        public PreserveIntPtrFields()
        {
        }

        public override void Process(LinkContext context)
        {
            foreach (var assemblyDefinition in context.GetAssemblies())
            {
                foreach (var type in assemblyDefinition.MainModule.Types.Where(IsInUnityNamespace))
                {
                    // Unmarked types are skipped, so this step only adds fields to types an
                    // earlier step has already kept.
                    if (context.Annotations.IsMarked(type))
                        PreserveIntPtrFieldsInType(context, type);
                }
            }
        }

        static void PreserveIntPtrFieldsInType(LinkContext context, TypeDefinition type)
        {
            PreserveAllIntPtrFields(context, type);
            foreach (var nestedType in type.NestedTypes)
                PreserveIntPtrFieldsInType(context, nestedType);
        }

        static void PreserveAllIntPtrFields(LinkContext context, TypeDefinition type)
        {
            foreach (var field in type.Fields)
            {
                // MetadataType.IntPtr matches System.IntPtr only; UIntPtr and pointer types are
                // left alone.
                if (field.FieldType.MetadataType == MetadataType.IntPtr)
                {
                    context.Annotations.Mark(field);
                    context.Annotations.Mark(field.FieldType);
                }
            }
        }

        bool IsInUnityNamespace(TypeDefinition type)
        {
            return type.Namespace.StartsWith("UnityEngine") || type.Namespace.StartsWith("UnityEditor");
        }
    }
}
