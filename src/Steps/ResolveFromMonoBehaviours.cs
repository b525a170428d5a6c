/*
 * Keeps MonoBehaviour and ScriptableObject subclasses usable after stripping: each such type is
 * marked with its parameterless constructor and all its methods, then every field reachable
 * through its fields and base classes is marked. AllFieldsOf yields a type's fields lazily and
 * descends into field types, while the shared _processed set stops any type from being walked
 * twice. Each marked field is queued, and the queue is drained per assembly by walking the field's
 * type again. Unresolvable types raise stripping exceptions carrying the API level.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Collections.Generic;
using Mono.Linker;
using Mono.Linker.Steps;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps
{
    public class ResolveFromMonoBehaviours : ResolveStep, IStep
    {
        private readonly string _apiLevel;

        public ResolveFromMonoBehaviours(string apiLevel)
            => _apiLevel = apiLevel;

        /// <summary>
        /// Marked fields whose types still need a walk; drained at the end of each assembly.
        /// </summary>
        private Queue<FieldDefinition> _queuedSerializableFields = new Queue<FieldDefinition>();
        /// <summary>
        /// Shared by every walk for the life of this step, across all assemblies, so a type's
        /// fields are expanded once.
        /// </summary>
        private HashSet<TypeDefinition> _processed = new HashSet<TypeDefinition>();

        public override void Process(LinkContext context)
        {
            foreach (var assembly in context.GetAssemblies())
            {
                // True for "UnityEngine" and names like "UnityEngine.AudioModule";
                // "UnityEngine.UI" is false because it lacks the Module suffix.
                var isUnityModule = assembly.Name.Name == "UnityEngine" || (assembly.Name.Name.StartsWith("UnityEngine.") && assembly.Name.Name.EndsWith("Module"));

                foreach (var type in assembly.MainModule.AllDefinedTypes().Where(IsMonoBehaviourOrScriptableObject))
                {
                    // mono behaviours can use definitions from UnityEngine.MonoBehaviour
                    // so we should only protect the MonoBehaviour type here.
                    if (isUnityModule && type.Name != "MonoBehaviour")
                        continue;
                    context.Annotations.Mark(type);
                    using (new AnnotationsDependency(context.Annotations, type))
                    {
                        // We need to keep the default .ctor for all MonoBehaviours/ScriptableObjects
                        // so they stay instantiable.
                        MarkDefaultConstructor(context, type);

                        // Enqueueing all fields which can potentially reference serializable types
                        EnqueueAllFieldsOf(type, context);
                        // Every declared method of the type, constructors included, is marked and
                        // set to ForceParse.
                        MarkMethods(context, type.Methods);
                    }
                }

                // Iterating over all serializable fields recursively, marking all serializable field types (and possible nested subtypes)
                while (_queuedSerializableFields.Any())
                {
                    var serializableField = _queuedSerializableFields.Dequeue();
                    // Re-walking a dequeued field's type mostly yields nothing, since _processed
                    // already holds the types seen during EnqueueAllFieldsOf; any new fields are
                    // enqueued, and the loop ends because each type enters _processed once.
                    EnqueueAllFieldsOfPossibleNestedType(serializableField.FieldType, context);
                }
            }
        }

        static void MarkDefaultConstructor(LinkContext context, TypeDefinition typeDefinition)
        {
            // Types declaring only parameterized constructors get nothing marked here.
            var constructor = typeDefinition.Methods.SingleOrDefault(m => m.IsConstructor && !m.IsStatic && !m.HasParameters);
            if (constructor != null)
                context.Annotations.Mark(constructor);
        }

        void EnqueueAllFieldsOfPossibleNestedType(TypeReference fieldType, LinkContext context)
        {
            foreach (var field in AllFieldsOfPossibleNestedType(fieldType, _apiLevel, _processed))
            {
                MarkAndQueueField(field, context);
            }
        }

        /// <summary>
        /// Public so callers outside this step can list serializable fields; without a processed
        /// set each call starts a fresh one. The iterator is lazy, so exceptions surface only
        /// during enumeration. Field types whose MetadataType is not ValueType, Class or String,
        /// such as a generic instance like List&lt;Foo&gt;, are recorded but not walked.
        /// </summary>
        public static IEnumerable<FieldDefinition> AllFieldsOfPossibleNestedType(TypeReference fieldType, string apiLevel,
            HashSet<TypeDefinition> processed = null)
        {
            if (processed == null)
                processed = new HashSet<TypeDefinition>();
            // A field typed by a generic parameter, or an array of one, has nothing to resolve or walk.
            if (fieldType.GetElementType().IsGenericParameter)
                yield break;
            var resolved = fieldType.Resolve();
            if (resolved == null)
                throw new StrippingResolutionFieldException("Couldn't resolve field while parsing nested types", null, fieldType, apiLevel);

            if (processed.Contains(resolved))
                yield break;
            // The type is added before the serializable-kind check, so primitive types are also
            // recorded and never walked again.
            processed.Add(resolved);

            // only add serializable types
            if ((fieldType.MetadataType != MetadataType.ValueType &&
                 fieldType.MetadataType != MetadataType.Class &&
                 fieldType.MetadataType != MetadataType.String) ||
                fieldType.IsGenericParameter)
                yield break;

            // To handle reflection usage, we need to at least preserve ints, floats and others
            // Filtering those away seems to cause regressions in non-unity reflection tests

            foreach (var field in AllFieldsOf(resolved, apiLevel, processed))
                yield return field;
        }

        /// <summary>
        /// Depth-first: each declared field comes out before the fields nested in its type, then
        /// the same is done for every base class. Base-class fields are yielded again for each
        /// derived type walked, because the hierarchy chain is not checked against processed; only
        /// their nested types are deduplicated.
        /// </summary>
        static IEnumerable<FieldDefinition> AllFieldsOf(TypeDefinition typeDefinition, string apiLevel, HashSet<TypeDefinition> processed)
        {
            foreach (var fieldDefinition in typeDefinition.Fields)
            {
                yield return fieldDefinition;

                foreach (var nestedField in AllFieldsOfPossibleNestedType(fieldDefinition.FieldType, apiLevel, processed))
                    yield return nestedField;
            }

            foreach (var type in HierarchyChainFor(typeDefinition, apiLevel))
            {
                foreach (var field in type.Fields)
                {
                    yield return field;

                    foreach (var nestedField in AllFieldsOfPossibleNestedType(field.FieldType, apiLevel, processed))
                        yield return nestedField;
                }
            }
        }

        void EnqueueAllFieldsOf(TypeDefinition typeDefinition, LinkContext context)
        {
            foreach (var field in AllFieldsOf(typeDefinition, _apiLevel, _processed))
                MarkAndQueueField(field, context);
        }

        /// <summary>
        /// Marks the declaring type first so the field is not marked without its type, then the
        /// field's resolved type so that definition is kept as well.
        /// </summary>
        void MarkAndQueueField(FieldDefinition field, LinkContext context)
        {
            context.Annotations.Mark(field.DeclaringType);
            context.Annotations.Mark(field);
            context.Annotations.Mark(field.FieldType.Resolve());
            
            _queuedSerializableFields.Enqueue(field);
        }

        /// <summary>
        /// For Foo : Bar : object, yields Bar then System.Object and stops when BaseType is null;
        /// an unresolvable base throws instead of ending the chain.
        /// </summary>
        static IEnumerable<TypeDefinition> HierarchyChainFor(TypeDefinition typeDefinition, string apiLevel)
        {
            var baseType = typeDefinition.BaseType;
            while (baseType != null)
            {
                var baseTypeDefinition = baseType.Resolve();
                if (baseTypeDefinition == null)
                    throw new StrippingResolutionBaseTypeException(baseType, typeDefinition, apiLevel);

                yield return baseTypeDefinition;
                baseType = baseTypeDefinition.BaseType;
            }
        }

        bool IsMonoBehaviourOrScriptableObject(TypeDefinition type)
        {
            return IsMonoBehaviourOrScriptableObject(type, _apiLevel);
        }

        /// <summary>
        /// Matches MonoBehaviour itself and any type whose base chain reaches MonoBehaviour or
        /// ScriptableObject, comparing full names at each step. For C : B : MonoBehaviour, C's base
        /// B does not match, so B is resolved and its base matches. ScriptableObject itself returns
        /// false, since only its subclasses are tested by base name.
        /// </summary>
        public static bool IsMonoBehaviourOrScriptableObject(TypeDefinition type, string apiLevel)
        {
            if (type.FullName == "UnityEngine.MonoBehaviour")
                return true;

            if (type.BaseType == null)
                return false;

            // doing a FullName comparison because user code can have their own MonoBehaviour class.
            if (type.BaseType.FullName == "UnityEngine.MonoBehaviour")
                return true;

            if (type.BaseType.FullName == "UnityEngine.ScriptableObject")
                return true;

            var resolved = type.BaseType.Resolve();
            if (resolved == null)
                throw new StrippingResolutionBaseTypeException(type.BaseType, type, apiLevel);

            return IsMonoBehaviourOrScriptableObject(resolved, apiLevel);
        }
    }
}
