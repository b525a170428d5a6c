/*
 * Base for linker steps that mark definitions directly; subclasses supply Process and use these
 * helpers. Each helper marks a member together with its declaring type, so a member is never
 * marked without its type, and methods are also set to ForceParse.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
    public abstract class ResolveStep : IStep
    {
        public abstract void Process(LinkContext context);

        protected void MarkMethods(LinkContext context, IEnumerable<MethodDefinition> methods)
        {
            foreach (var m in methods)
                MarkMethod(context, m);
        }

        protected void MarkFields(LinkContext context, IEnumerable<FieldDefinition> fields)
        {
            foreach (var field in fields)
                MarkField(context, field);
        }

        protected void MarkProperties(LinkContext context, IEnumerable<PropertyDefinition> properties)
        {
            foreach (var property in properties)
                MarkProperty(context, property);
        }

        void MarkField(LinkContext context, FieldDefinition field)
        {
            context.Annotations.Mark(field.DeclaringType);
            context.Annotations.Mark(field);
        }

        protected void MarkMethod(LinkContext context, MethodDefinition method)
        {
            context.Annotations.Mark(method.DeclaringType);
            context.Annotations.Mark(method);
            context.Annotations.SetAction(method, MethodAction.ForceParse);
        }

        /// <summary>
        /// Elements are cast to MethodDefinition, so a collection holding anything else throws.
        /// Each matching method is marked between Push of the predicate and Pop, keeping the two
        /// paired per method.
        /// </summary>
        protected void MarkMethodsIf(LinkContext context, ICollection methods, Func<MethodDefinition, bool> predicate)
        {
            foreach (MethodDefinition method in methods)
                if (predicate(method)) {
                    context.Annotations.Push(predicate);
                    MarkMethod(context, method);
                    context.Annotations.Pop();
                }
        }

        /// <summary>
        /// Only the accessors are marked, not the property itself; a getter-only property marks
        /// just its getter.
        /// </summary>
        void MarkProperty(LinkContext context, PropertyDefinition property)
        {
            if (property.SetMethod != null)
                MarkMethod(context, property.SetMethod);

            if (property.GetMethod != null)
                MarkMethod(context, property.GetMethod);
        }
    }
}
