using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps
{
    /// <summary>
    /// Adds a public stand-in for each type and method that the marked code referenced but a linked
    /// assembly lacks, its body throwing NotSupportedException, so that the references resolve again.
    /// </summary>
    public class AddUnresolvedStubsStep : BaseUnityStep
    {
        /// <summary>
        /// Marks the loaded assembly that the type's element scope names, and does nothing when no
        /// loaded assembly has that name.
        /// </summary>
        public static void MarkAssemblyOfType(UnityLinkContext context, TypeReference type)
        {
            var assembly = LoadedAssemblyOf(context, type);
            if (assembly != null)
                context.Annotations.Mark(assembly);
        }

        static AssemblyDefinition LoadedAssemblyOf(UnityLinkContext context, TypeReference type)
        {
            // GetElementType strips arrays, pointers and generic instances, so List`1<int>[] is
            // looked up by the scope of List`1.
            var scope = type.GetElementType().Scope;
            // A module scope gives its own assembly's name and an AssemblyNameReference gives its
            // name; any other scope gives null. The match is by simple name only, so version and
            // public key are ignored.
            var name = scope is ModuleDefinition module ? module.Assembly.Name.Name : (scope as AssemblyNameReference)?.Name;
            return context.GetAssemblies().FirstOrDefault(a => a.Name.Name == name);
        }

        public static bool IsInterfaceImplementation(MethodReference interfaceMethod, MethodDefinition candidate)
        {
            // Returns true when candidate names the interface method among its explicit overrides,
            // or else when candidate is virtual and its signature matches exactly.
            if (candidate.Overrides.Any(o => new MethodReferenceComparer().Equals(o, interfaceMethod)))
                return true;
            return candidate.IsVirtual && MethodReferenceComparer.AreSignaturesEqual(candidate, interfaceMethod, TypeComparisonMode.Exact);
        }

        protected override void Process()
        {
            foreach (var type in Context.UnresolvedTypes)
            {
                var module = LinkedModuleOf(type);
                // The Resolve check keeps a type that already exists from being added a second
                // time.
                if (module != null && type.GetElementType().Resolve() == null)
                    AddType(module, type.GetElementType());
            }

            foreach (var method in Context.UnresolvedMethods)
            {
                var declaringType = method.DeclaringType.GetElementType().Resolve();
                // A method needs a declaring type that resolves and lives in a linked assembly; a
                // method that already resolves is left alone.
                if (declaringType == null || LinkedModuleOf(declaringType) == null || method.Resolve() != null)
                    continue;
                AddMethod(declaringType, method);
            }
        }

        ModuleDefinition LinkedModuleOf(TypeReference type)
        {
            var assembly = LoadedAssemblyOf(Context, type);
            // Returns null for an assembly that is not loaded and for any action other than Link,
            // such as Copy or Skip.
            if (assembly == null || Annotations.GetAction(assembly) != AssemblyAction.Link)
                return null;
            return assembly.MainModule;
        }

        static TypeDefinition AddType(ModuleDefinition module, TypeReference reference)
        {
            var attributes = TypeAttributes.Public | TypeAttributes.BeforeFieldInit;
            var baseType = module.TypeSystem.Object;
            // A class stub is public with BeforeFieldInit and derives from Object; a value type
            // becomes a sealed struct with sequential layout, based on System.ValueType of the
            // module's own core library.
            if (reference.IsValueType)
            {
                attributes = TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.SequentialLayout;
                baseType = new TypeReference("System", "ValueType", module, module.TypeSystem.CoreLibrary);
            }

            var stub = new TypeDefinition(reference.Namespace, reference.Name, attributes, module.ImportReference(baseType));
            // Generic parameters are copied by name only, so a reference to Box`1 gets a stub with
            // one parameter under the same name.
            foreach (var parameter in reference.GenericParameters)
                stub.GenericParameters.Add(new GenericParameter(parameter.Name, stub));
            if (reference.IsNested)
            {
                // Nested types must use nested visibility, so the top-level Public flag is swapped
                // for NestedPublic.
                stub.Attributes = (attributes & ~TypeAttributes.Public) | TypeAttributes.NestedPublic;
                // The declaring type is created first when it is missing too. For Outer/Inner with
                // neither present, Outer goes into module.Types and Inner into Outer.NestedTypes.
                var declaringType = reference.DeclaringType.Resolve() ?? AddType(module, reference.DeclaringType);
                declaringType.NestedTypes.Add(stub);
            }
            else
            {
                module.Types.Add(stub);
            }
            return stub;
        }

        static void AddMethod(TypeDefinition type, MethodReference reference)
        {
            // The stub is static exactly when the reference has no this. Constructors get the
            // special-name flags, and interface members are made abstract, virtual and newslot.
            var attributes = MethodAttributes.Public | MethodAttributes.HideBySig;
            if (!reference.HasThis)
                attributes |= MethodAttributes.Static;
            if (reference.Name == ".ctor" || reference.Name == ".cctor")
                attributes |= MethodAttributes.SpecialName | MethodAttributes.RTSpecialName;
            if (type.IsInterface)
                attributes |= MethodAttributes.Abstract | MethodAttributes.Virtual | MethodAttributes.NewSlot;

            var module = type.Module;
            // The stub starts with a void return type, which is replaced once its own generic
            // parameters exist, because Import uses the stub as the generic context.
            var stub = new MethodDefinition(reference.Name, attributes, module.TypeSystem.Void);
            type.Methods.Add(stub);
            foreach (var parameter in reference.GenericParameters)
                stub.GenericParameters.Add(new GenericParameter(parameter.Name, stub));
            stub.ReturnType = Import(module, reference.ReturnType, stub);
            foreach (var parameter in reference.Parameters)
                stub.Parameters.Add(new ParameterDefinition(parameter.Name, parameter.Attributes, Import(module, parameter.ParameterType, stub)));
            // Interface methods stay abstract and have no body; every other stub throws
            // NotSupportedException.
            if (!type.IsInterface)
                StubifyStep.ThrowNotSupported(stub);
        }

        /// <summary>A type of the module itself is used as it is defined; any other is imported.</summary>
        static TypeReference Import(ModuleDefinition module, TypeReference type, MethodDefinition context)
        {
            // Generic parameters and type specifications such as arrays and generic instances are
            // always imported. A plain type defined in this same module, including a stub just
            // added, is used as its definition.
            var definition = type is GenericParameter || type is TypeSpecification ? null : type.Resolve();
            if (definition != null && definition.Module == module)
                return definition;
            return module.ImportReference(type, context);
        }
    }
}
