// Stand-in for Unity.Options.OptionsParser: fills the public static fields of [ProgramOptions]
// classes from the command line, handing the parsing itself on to the Mono.Options package.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Mono.Options;

namespace Unity.Options
{
    public static class OptionsParser
    {
        public static bool HelpRequested(string[] args)
        {
            return args.Any(a => a == "-h" || a == "--help" || a == "-?" || a == "/?");
        }

        /// <summary>SearchDirectory gives --search-directory: lower-case words joined by '-'.</summary>
        public static string OptionNameFor(Type type, string fieldName)
        {
            return "--" + BareName(fieldName);
        }

        static string BareName(string fieldName)
        {
            return Regex.Replace(fieldName, "(?<!^)([A-Z])", "-$1").ToLowerInvariant();
        }

        /// <summary>
        /// Sets the options found in args and returns the arguments that no option took. A string[]
        /// option gathers every use, and a comma splits a value unless white space follows it, so
        /// that an assembly-qualified name ("My.Step, MyAssembly") stays whole.
        /// </summary>
        public static IEnumerable<string> Prepare(string[] args, Assembly assembly, bool includeReferencedAssemblies)
        {
            var set = new OptionSet();
            foreach (var field in OptionFields(assembly, includeReferencedAssemblies))
            {
                var alias = field.GetCustomAttribute<OptionAliasAttribute>();
                var names = BareName(field.Name) + (alias != null ? "|" + alias.Alias : "");
                var type = field.FieldType;
                var target = field;
                if (type == typeof(bool))
                    set.Add(names, "", v => target.SetValue(null, v != null));
                else if (type == typeof(string[]))
                    set.Add(names + "=", "", v => target.SetValue(null,
                        ((string[])target.GetValue(null) ?? new string[0]).Concat(Regex.Split(v, ",(?!\\s)")).ToArray()));
                else if (type.IsEnum)
                    set.Add(names + "=", "", v => target.SetValue(null, Enum.Parse(type, v, true)));
                else
                    set.Add(names + "=", "", v => target.SetValue(null, v));
            }
            return set.Parse(args);
        }

        public static void DisplayHelp(Assembly assembly, bool includeReferencedAssemblies)
        {
            Console.WriteLine("Options:");
            foreach (var field in OptionFields(assembly, includeReferencedAssemblies))
            {
                if (field.GetCustomAttribute<HideFromHelpAttribute>() != null)
                    continue;
                var alias = field.GetCustomAttribute<OptionAliasAttribute>();
                var name = OptionNameFor(field.DeclaringType, field.Name) + (alias != null ? ", -" + alias.Alias : "");
                Console.WriteLine("  {0,-28} {1}", name, field.GetCustomAttribute<HelpDetailsAttribute>()?.Summary);
            }
        }

        static IEnumerable<FieldInfo> OptionFields(Assembly assembly, bool includeReferencedAssemblies)
        {
            var assemblies = new[] { assembly };
            if (includeReferencedAssemblies)
                assemblies = assemblies.Concat(assembly.GetReferencedAssemblies().Select(Assembly.Load)).ToArray();
            return assemblies.SelectMany(a => a.GetTypes())
                .Where(t => t.GetCustomAttribute<ProgramOptionsAttribute>() != null)
                .SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static));
        }
    }
}
