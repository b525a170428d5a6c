// Stand-in for Mono.Linker's Pipeline and IStep: an ordered list of steps that run one after the
// other on a link context.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Linker.Steps;

namespace Mono.Linker.Steps
{
    public interface IStep
    {
        void Process(LinkContext context);
    }
}

namespace Mono.Linker
{
    public class Pipeline
    {
        readonly List<IStep> _steps = new List<IStep>();

        public void AppendStep(IStep step) => _steps.Add(step);

        public void AddStepBefore(IStep existing, IStep step) => _steps.Insert(_steps.IndexOf(existing), step);

        public void AddStepAfter(Type target, IStep step)
        {
            var index = _steps.FindIndex(s => s.GetType() == target);
            if (index < 0)
                throw new ArgumentException($"No step of type {target.Name} in the pipeline");
            _steps.Insert(index + 1, step);
        }

        public void RemoveStep(Type target) => _steps.RemoveAll(s => s.GetType() == target);

        public IStep[] GetSteps() => _steps.ToArray();

        /// <summary>Steps that a running step inserts after itself still run.</summary>
        public void Process(LinkContext context)
        {
            for (int i = 0; i < _steps.Count; i++)
            {
                var step = _steps[i];
                context.Annotations.Push(step);
                step.Process(context);
                context.Annotations.Pop();
                i = _steps.IndexOf(step);
            }
        }
    }
}
