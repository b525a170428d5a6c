// Stand-in for Mono.Linker's MarkStep: starting from what earlier steps marked, marks everything
// that the kept code needs, so that the sweep can remove the rest.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;

namespace Mono.Linker.Steps
{
    public class MarkStep : IStep
    {
        protected LinkContext _context;
        readonly Queue<MethodDefinition> _methods = new Queue<MethodDefinition>();

        AnnotationStore Annotations => _context.Annotations;

        public virtual void Process(LinkContext context)
        {
            _context = context;
            Annotations.Push(this);
            Initialize();
            do
            {
                while (_methods.Count > 0)
                    ProcessMethod(_methods.Dequeue());
                DoAdditionalProcessing();
            } while (_methods.Count > 0);
            Annotations.Pop();
        }

        void Initialize()
        {
            foreach (var assembly in _context.GetAssemblies())
            {
                var copy = Annotations.GetAction(assembly) == AssemblyAction.Copy;
                foreach (var type in assembly.AllDefinedTypes().ToList())
                {
                    if (copy)
                    {
                        Annotations.SetPreserve(type, TypePreserve.All);
                        foreach (var method in type.Methods)
                            Annotations.SetAction(method, MethodAction.ForceParse);
                    }
                    if (copy || Annotations.IsMarked(type))
                        MarkType(type);
                    foreach (var field in type.Fields.Where(Annotations.IsMarked))
                        MarkField(field);
                    foreach (var method in type.Methods.Where(Annotations.IsMarked))
                        MarkMethod(method);
                }
            }
        }

        protected TypeDefinition ResolveTypeDefinition(TypeReference type)
        {
            return type?.Resolve();
        }

        protected TypeDefinition MarkType(TypeReference reference)
        {
            switch (reference)
            {
                case null:
                case GenericParameter _:
                    return null;
                case GenericInstanceType instance:
                    foreach (var argument in instance.GenericArguments)
                        MarkType(argument);
                    return MarkType(instance.ElementType);
                case IModifierType modified:
                    MarkType(modified.ModifierType);
                    return MarkType(modified.ElementType);
                case TypeSpecification specification:
                    return MarkType(specification.ElementType);
            }

            var type = ResolveTypeDefinition(reference);
            if (type == null)
            {
                HandleUnresolvedType(reference);
                return null;
            }
            Annotations.Mark(type);
            if (Annotations.IsProcessed(type))
                return type;
            Annotations.SetProcessed(type);
            Annotations.Push(type);

            MarkScope(type.Module);
            MarkType(type.BaseType);
            MarkType(type.DeclaringType);
            MarkCustomAttributes(type);
            MarkGenericParameters(type);
            foreach (var itf in type.Interfaces)
            {
                MarkType(itf.InterfaceType);
                MarkCustomAttributes(itf);
            }
            MarkMethod(type.Methods.FirstOrDefault(m => m.IsConstructor && m.IsStatic));

            var preserve = Annotations.GetPreserve(type);
            if (type.IsValueType || type.IsEnum || type.IsSequentialLayout || type.IsExplicitLayout
                || preserve == TypePreserve.All || preserve == TypePreserve.Fields)
            {
                foreach (var field in type.Fields)
                    MarkField(field);
            }
            if (preserve == TypePreserve.All || preserve == TypePreserve.Methods || type.BaseType?.FullName == "System.MulticastDelegate")
                MarkMethods(type);

            // A virtual method stays when what it overrides or implements stays, or lies in an
            // assembly that is not linked.
            foreach (var method in type.Methods.Where(m => m.IsVirtual))
            {
                if (Annotations.GetBaseMethods(method).Any(b => Annotations.IsMarked(b) || !IsLinked(b.Module.Assembly)))
                    MarkMethod(method);
            }

            DoAdditionalTypeProcessing(type);
            Annotations.Pop();
            return type;
        }

        bool IsLinked(AssemblyDefinition assembly) => Annotations.GetAction(assembly) == AssemblyAction.Link;

        void MarkScope(ModuleDefinition module)
        {
            if (Annotations.IsMarked(module))
                return;
            Annotations.Mark(module);
            Annotations.Mark(module.Assembly);
            MarkType(module.Types.FirstOrDefault(t => t.Name == "<Module>"));
            MarkCustomAttributes(module);
            MarkCustomAttributes(module.Assembly);
        }

        protected virtual void MarkMethods(TypeDefinition type)
        {
            foreach (var method in type.Methods)
                MarkMethod(method);
        }

        protected void MarkDefaultConstructor(TypeDefinition type)
        {
            MarkMethod(type?.Methods.FirstOrDefault(m => m.IsConstructor && !m.IsStatic && !m.HasParameters));
        }

        protected void MarkMethod(MethodReference reference)
        {
            if (reference == null)
                return;
            if (reference is GenericInstanceMethod instance)
            {
                foreach (var argument in instance.GenericArguments)
                    MarkType(argument);
                reference = instance.ElementMethod;
            }
            MarkType(reference.DeclaringType);
            // Methods of array types are provided by the runtime.
            if (reference.DeclaringType is ArrayType)
                return;

            var method = reference.Resolve();
            if (method == null)
            {
                HandleUnresolvedMethod(reference);
                return;
            }
            Annotations.Mark(method);
            if (!Annotations.IsProcessed(method))
                _methods.Enqueue(method);
        }

        protected void MarkField(FieldReference reference)
        {
            if (reference == null)
                return;
            MarkType(reference.DeclaringType);
            var field = reference.Resolve();
            if (field == null || Annotations.IsProcessed(field))
                return;
            Annotations.Mark(field);
            Annotations.SetProcessed(field);
            MarkType(field.FieldType);
            MarkCustomAttributes(field);
        }

        protected virtual void ProcessMethod(MethodDefinition method)
        {
            if (Annotations.IsProcessed(method))
                return;
            Annotations.SetProcessed(method);
            Annotations.Push(method);

            MarkType(method.DeclaringType);
            MarkCustomAttributes(method);
            MarkGenericParameters(method);
            MarkType(method.ReturnType);
            MarkCustomAttributes(method.MethodReturnType);
            foreach (var parameter in method.Parameters)
            {
                MarkType(parameter.ParameterType);
                MarkCustomAttributes(parameter);
            }
            foreach (var target in method.Overrides)
                MarkMethod(target);
            if (method.SemanticsAttributes != MethodSemanticsAttributes.None)
                MarkAccessorOwner(method);
            if (ShouldParseMethodBody(method))
                MarkMethodBody(method.Body);
            if (method.IsVirtual)
            {
                foreach (var implementation in Annotations.GetOverrides(method).Where(m => Annotations.IsMarked(m.DeclaringType)))
                    MarkMethod(implementation);
            }

            DoAdditionalMethodProcessing(method);
            Annotations.Pop();
        }

        void MarkAccessorOwner(MethodDefinition method)
        {
            var type = method.DeclaringType;
            foreach (var property in type.Properties.Where(p => p.GetMethod == method || p.SetMethod == method))
            {
                Annotations.Mark(property);
                MarkCustomAttributes(property);
            }
            // An event is only valid with both its add and remove accessors.
            foreach (var evt in type.Events.Where(e => e.AddMethod == method || e.RemoveMethod == method || e.InvokeMethod == method))
            {
                Annotations.Mark(evt);
                MarkCustomAttributes(evt);
                MarkMethod(evt.AddMethod);
                MarkMethod(evt.RemoveMethod);
            }
        }

        void MarkMethodBody(MethodBody body)
        {
            foreach (var variable in body.Variables)
                MarkType(variable.VariableType);
            foreach (var handler in body.ExceptionHandlers)
                MarkType(handler.CatchType);
            foreach (var instruction in body.Instructions)
            {
                switch (instruction.Operand)
                {
                    case FieldReference field:
                        MarkField(field);
                        break;
                    case MethodReference callee:
                        MarkMethod(callee);
                        break;
                    case TypeReference type:
                        MarkType(type);
                        break;
                    case CallSite site:
                        MarkType(site.ReturnType);
                        foreach (var parameter in site.Parameters)
                            MarkType(parameter.ParameterType);
                        break;
                }
            }
        }

        protected virtual bool ShouldParseMethodBody(MethodDefinition method)
        {
            return method.HasBody && (IsLinked(method.Module.Assembly) || Annotations.GetAction(method) == MethodAction.ForceParse);
        }

        void MarkGenericParameters(IGenericParameterProvider provider)
        {
            foreach (var parameter in provider.GenericParameters)
            {
                MarkCustomAttributes(parameter);
                foreach (var constraint in parameter.Constraints)
                    MarkType(constraint.ConstraintType);
            }
        }

        void MarkCustomAttributes(ICustomAttributeProvider provider)
        {
            if (provider.HasCustomAttributes)
                foreach (var attribute in provider.CustomAttributes)
                    MarkCustomAttribute(attribute);
        }

        protected void MarkCustomAttribute(CustomAttribute attribute)
        {
            MarkMethod(attribute.Constructor);
            foreach (var argument in attribute.ConstructorArguments)
                MarkArgument(argument);
            var type = ResolveTypeDefinition(attribute.AttributeType);
            foreach (var named in attribute.Properties)
            {
                MarkArgument(named.Argument);
                MarkMethod(FindInHierarchy(type, t => t.Properties.FirstOrDefault(p => p.Name == named.Name)?.SetMethod));
            }
            foreach (var named in attribute.Fields)
            {
                MarkArgument(named.Argument);
                MarkField(FindInHierarchy(type, t => t.Fields.FirstOrDefault(f => f.Name == named.Name)));
            }
        }

        static T FindInHierarchy<T>(TypeDefinition type, System.Func<TypeDefinition, T> find) where T : class
        {
            for (; type != null; type = type.BaseType?.Resolve())
            {
                var found = find(type);
                if (found != null)
                    return found;
            }
            return null;
        }

        void MarkArgument(CustomAttributeArgument argument)
        {
            MarkType(argument.Type);
            switch (argument.Value)
            {
                case TypeReference type:
                    MarkType(type);
                    break;
                case CustomAttributeArgument boxed:
                    MarkArgument(boxed);
                    break;
                case CustomAttributeArgument[] array:
                    foreach (var element in array)
                        MarkArgument(element);
                    break;
            }
        }

        protected virtual void DoAdditionalProcessing()
        {
        }

        protected virtual void DoAdditionalTypeProcessing(TypeDefinition type)
        {
        }

        protected virtual void DoAdditionalMethodProcessing(MethodDefinition method)
        {
        }

        /// <summary>
        /// An unresolved type is passed over in this stub, while Mono.Linker's MarkStep throws a
        /// ResolutionException unless the context is set to ignore unresolved references.
        /// </summary>
        protected virtual void HandleUnresolvedType(TypeReference reference)
        {
        }

        /// <summary>
        /// An unresolved method is passed over in this stub, while Mono.Linker's MarkStep throws a
        /// ResolutionException unless the context is set to ignore unresolved references.
        /// </summary>
        protected virtual void HandleUnresolvedMethod(MethodReference reference)
        {
        }
    }
}
