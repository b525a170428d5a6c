using Mono.Linker.Steps;

namespace AlreTro.Steps
{
    /// <summary>A step of the linker's own pipeline, which always runs on a UnityLinkContext.</summary>
    public abstract class BaseUnityStep : BaseStep
    {
        public new UnityLinkContext Context
        {
            get { return (UnityLinkContext)base.Context; }
        }

        public new UnityAnnotationStore Annotations
        {
            get { return Context.Annotations; }
        }
    }
}
