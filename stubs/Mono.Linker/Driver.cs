// Stand-in for Mono.Linker's Driver: the base of the command-line driver, with the custom step
// and i18n option handling that it hands on to its subclass.
using System;
using System.Linq;
using Mono.Linker.Steps;

namespace Mono.Linker
{
    public class Driver
    {
        /// <summary>The arguments are parsed by the subclass; this driver keeps no state of its own.</summary>
        public Driver(string[] args)
        {
        }

        /// <summary>
        /// "TYPE" appends the step, "STEP:TYPE" inserts it after the step whose class is named STEP
        /// and "TYPE:STEP" before it; TYPE is the assembly-qualified name, the part with a comma.
        /// </summary>
        protected static void AddCustomStep(Pipeline pipeline, string arg)
        {
            var separator = arg.IndexOf(':');
            if (separator < 0)
            {
                pipeline.AppendStep(CreateStep(arg));
                return;
            }
            var left = arg.Substring(0, separator);
            var right = arg.Substring(separator + 1);
            var before = left.Contains(',');
            var stepName = before ? right : left;
            var target = pipeline.GetSteps().FirstOrDefault(s => s.GetType().Name == stepName)
                ?? throw new ArgumentException($"Pipeline step '{stepName}' could not be found");
            var step = CreateStep(before ? left : right);
            if (before)
                pipeline.AddStepBefore(target, step);
            else
                pipeline.AddStepAfter(target.GetType(), step);
        }

        static IStep CreateStep(string typeName)
        {
            var type = Type.GetType(typeName) ?? throw new ArgumentException($"Custom step '{typeName}' could not be found");
            return (IStep)Activator.CreateInstance(type);
        }

        /// <summary>Comma-separated names, in any case: none, all, cjk, mideast, other, rare, west.</summary>
        protected static I18nAssemblies ParseI18n(string value)
        {
            var assemblies = I18nAssemblies.None;
            foreach (var name in value.Split(','))
            {
                if (!Enum.TryParse(name.Trim(), true, out I18nAssemblies set) || int.TryParse(name, out _))
                    throw new ArgumentException($"Unknown i18n assembly set '{name}'");
                assemblies |= set;
            }
            return assemblies;
        }
    }
}
