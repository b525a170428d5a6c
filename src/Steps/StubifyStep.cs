using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;

namespace AlreTro.Steps
{
    /// <summary>
    /// Replaces the bodies that UnityAnnotationStore.SetStubbed asked for with a throw of
    /// NotSupportedException; UnityMarkStep did not parse them, so what they used may be gone.
    /// </summary>
    public class StubifyStep : BaseUnityStep
    {
        protected override void Process()
        {
            foreach (var stubbed in Annotations.StubbedTokens)
            {
                var method = stubbed.Key as MethodDefinition;
                if (method == null || method.DeclaringType == null || method.Module == null || !method.HasBody)
                    continue;
                if (Annotations.GetAction(method.Module.Assembly) != AssemblyAction.Link)
                    continue;
                if (stubbed.Value == StubAction.Force || (stubbed.Value == StubAction.IfNotUsed && !Annotations.IsMarked(method)))
                    ThrowNotSupported(method);
            }
        }

        /// <summary>The body becomes "throw new System.NotSupportedException()", of the module's own core library.</summary>
        internal static void ThrowNotSupported(MethodDefinition method)
        {
            var module = method.Module;
            var exception = new TypeReference("System", "NotSupportedException", module, module.TypeSystem.CoreLibrary);
            var constructor = new MethodReference(".ctor", module.TypeSystem.Void, exception) { HasThis = true };

            var body = method.Body;
            body.Instructions.Clear();
            body.Variables.Clear();
            body.ExceptionHandlers.Clear();
            var il = body.GetILProcessor();
            il.Emit(OpCodes.Newobj, module.ImportReference(constructor));
            il.Emit(OpCodes.Throw);
        }
    }
}
