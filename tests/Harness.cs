/*
 * Helpers shared by the tests. They make a temporary folder, compile C# with mcs, run a process
 * and collect its output, and run the linker either as a separate mono process or in this process
 * through Program.Main. Members lists an assembly's type and member names for the Has and Lacks
 * checks. They rely on mono and mcs being on the path and on the reference assemblies under
 * Mono45.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Xunit;

// LinkerOptions' fields are static: runs of the driver must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlreTro.Tests
{
    static class Harness
    {
        /// <summary>
        /// The folder the tests pass with -d, and from which they read mscorlib and the I18N files
        /// to compare.
        /// </summary>
        public const string Mono45 = "/usr/lib/mono/4.5";

        public static string NewDir()
        {
            // A GUID name gives each test its own folder, and nothing here deletes it afterwards.
            var dir = Path.Combine(Path.GetTempPath(), "alretro-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Compiles source with mcs into dir/name; a ".dll" name makes a library.</summary>
        public static string Compile(string dir, string name, string source, string options = "")
        {
            // Example: Compile(dir, "Lib.dll", src) writes dir/Lib.dll.cs and builds dir/Lib.dll
            // as a library; a name without ".dll" gets no target flag. The -nowarn list silences
            // warnings about fields never used or never assigned, which the sample sources
            // contain.
            var file = Path.Combine(dir, name);
            File.WriteAllText(file + ".cs", source);
            var target = name.EndsWith(".dll") ? "-target:library " : "";
            var (code, output) = Run("mcs", $"-nowarn:169,414,649 {target}{options} -out:{file} {file}.cs", dir);
            // The compiler's output becomes the failure message, so a bad sample shows its errors.
            Assert.True(code == 0, output);
            return file;
        }

        public static (int Code, string Output) Run(string program, string arguments, string dir)
        {
            var info = new ProcessStartInfo(program, arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(info))
            {
                // Standard error is drained asynchronously while standard output is read to the
                // end, so a child that fills one pipe cannot block on the other. The result joins
                // all of standard output and then standard error, not interleaved.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output + error.Result);
            }
        }

        /// <summary>The built linker under mono, for the runs that end the process.</summary>
        public static (int Code, string Output) RunLinker(string arguments) =>
            Run("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlreTro.exe")}\" {arguments}", Path.GetTempPath());

        /// <summary>Runs the driver in this process as Program.Main does, with dir's "out" as the output.</summary>
        public static (int Code, string Output) Link(string dir, params string[] args)
        {
            // Console.Out is swapped for a StringWriter to capture what the driver prints, and the
            // finally block restores it even when Main throws.
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // The output option goes after the caller's arguments, so every in-process link
                // writes to dir/out.
                var code = Program.Main(args.Concat(new[] { "-o", Path.Combine(dir, "out") }).ToArray());
                return (code, output.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        /// <summary>Every type and member of the assembly, as "Type" and "Type::Member".</summary>
        public static HashSet<string> Members(string file)
        {
            // GetTypes includes nested types, named with '/' as in "Lib.Outer/Inner". Events are
            // not listed, only their add and remove methods. Overloads collapse to one name, and
            // the module is reread on each call.
            using (var module = ModuleDefinition.ReadModule(file))
            {
                var names = new HashSet<string>();
                foreach (var type in module.GetTypes())
                {
                    names.Add(type.FullName);
                    foreach (var member in type.Methods.Cast<IMemberDefinition>().Concat(type.Fields).Concat(type.Properties))
                        names.Add(type.FullName + "::" + member.Name);
                }
                return names;
            }
        }

        public static void Has(string file, params string[] names) =>
            Assert.All(names, n => Assert.Contains(n, Members(file)));

        public static void Lacks(string file, params string[] names) =>
            Assert.All(names, n => Assert.DoesNotContain(n, Members(file)));
    }
}
