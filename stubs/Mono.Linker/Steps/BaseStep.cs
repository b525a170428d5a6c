// Stand-in for Mono.Linker's BaseStep: a step that sees the whole context, then each assembly.
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public abstract class BaseStep : IStep
    {
        LinkContext _context;

        public LinkContext Context => _context;

        public AnnotationStore Annotations => _context.Annotations;

        public void Process(LinkContext context)
        {
            _context = context;
            // Mono.Linker's BaseStep first asks ConditionToProcess and can skip the step; this
            // stub always runs it.
            Process();
            foreach (var assembly in context.GetAssemblies())
                ProcessAssembly(assembly);
            EndProcess();
        }

        protected virtual void Process()
        {
        }

        protected virtual void ProcessAssembly(AssemblyDefinition assembly)
        {
        }

        protected virtual void EndProcess()
        {
        }
    }
}
