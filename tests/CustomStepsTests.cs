/*
 * Checks where -s puts a custom step in the pipeline, and which I18N assemblies -l copies to the
 * output. LogStep is loaded by its assembly-qualified name and writes one line per run: the step
 * before it, the assemblies loaded so far and the step after it. That line pins its position. The
 * I18n helper clears the output folder, links, and lists the I18N files written, in ordinal order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Linker;
using Mono.Linker.Steps;
using Xunit;
using static AlreTro.Tests.Harness;

namespace AlreTro.Tests
{
    /// <summary>A custom step (-s) that records the loaded assemblies and the steps around it.</summary>
    public class LogStep : IStep
    {
        /// <summary>
        /// The list is static so that the instance the linker creates from the -s name and the test
        /// read the same list; it outlives each run, so tests clear it before every link.
        /// </summary>
        public static readonly List<string> Lines = new List<string>();

        public void Process(LinkContext context)
        {
            // Example line: "UnityMarkStep < App,mscorlib > UnitySweepStep". An empty string
            // stands in when the step is first or last in the pipeline.
            var steps = context.Pipeline.GetSteps().Select(s => s.GetType().Name).ToList();
            var index = steps.IndexOf(nameof(LogStep));
            Lines.Add($"{(index > 0 ? steps[index - 1] : "")} < {string.Join(",", context.GetAssemblies().Select(a => a.Name.Name))} > {(index + 1 < steps.Count ? steps[index + 1] : "")}");
        }
    }

    public class CustomStepsTests
    {
        /// <summary>
        /// Assembly-qualified form as -s takes it: the type's full name, a comma, then the assembly
        /// name.
        /// </summary>
        const string Step = "AlreTro.Tests.LogStep, AlreTro.Tests";

        static string App(string dir) => Compile(dir, "App.exe", "class App { static void Main() { } }");

        [Fact]
        public void CustomStepRunsWhereItIsPlaced()
        {
            var dir = NewDir();
            var app = App(dir);
            LogStep.Lines.Clear();
            // With no position given, the step runs after ReportGenerationStep with nothing after
            // it, and by then App and mscorlib are both loaded.
            Assert.Equal(0, Link(dir, "-a", app, "-d", Mono45, "-l", "none", "-s", Step).Code);
            Assert.Equal(new[] { "ReportGenerationStep < App,mscorlib > " }, LogStep.Lines);

            LogStep.Lines.Clear();
            // The form "Anchor:Type" places the step right after the anchor, so UnitySweepStep
            // follows it.
            Link(dir, "-a", app, "-d", Mono45, "-l", "none", "-s", "UnityMarkStep:" + Step);
            Assert.Equal("UnityMarkStep < App,mscorlib > UnitySweepStep", LogStep.Lines.Single());

            LogStep.Lines.Clear();
            // The form "Type:Anchor" places it right before the anchor, and at that point only App
            // is loaded because references have not been loaded yet.
            Link(dir, "-a", app, "-d", Mono45, "-l", "none", "-s", Step + ":LoadReferencesStep");
            Assert.Equal("ResolveFromAssemblyStep < App > LoadReferencesStep", LogStep.Lines.Single());

            // An unknown step type and an unknown anchor step each fail with exit 1 and name the
            // missing step.
            foreach (var missing in new[] { "AlreTro.Tests.NoSuchStep, AlreTro.Tests", "NoSuchStep:" + Step })
            {
                var (code, output) = Link(dir, "-a", app, "-d", Mono45, "-s", missing);
                Assert.Equal(1, code);
                Assert.Contains("NoSuchStep", output);
            }
        }

        /// <summary>
        /// The output folder is deleted first so files from an earlier link don't count. With
        /// ordinal sorting, upper-case letters come before lower case, so I18N.CJK.dll and
        /// I18N.West.dll sort before I18N.dll.
        /// </summary>
        static string[] I18n(string dir, string app, params string[] options)
        {
            var output = Path.Combine(dir, "out");
            if (Directory.Exists(output))
                Directory.Delete(output, true);
            Link(dir, new[] { "-a", app, "-d", Mono45 }.Concat(options).ToArray());
            return Directory.GetFiles(output, "I18N*").Select(Path.GetFileName).OrderBy(f => f, System.StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void I18nAssembliesAreCopiedAsChosen()
        {
            var dir = NewDir();
            var app = App(dir);
            // Choosing "west" also writes I18N.dll, and the byte comparison shows I18N.West.dll is
            // copied unchanged.
            Assert.Equal(new[] { "I18N.West.dll", "I18N.dll" }, I18n(dir, app, "-l", "west"));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Mono45, "I18N.West.dll")), File.ReadAllBytes(Path.Combine(dir, "out", "I18N.West.dll")));
            Assert.Empty(I18n(dir, app, "-l", "none"));
            // Without -l, every I18N*.dll in the reference folder is written.
            Assert.Equal(Directory.GetFiles(Mono45, "I18N*.dll").Length, I18n(dir, app).Length);
            // The names are comma-separated and matched case-insensitively.
            Assert.Equal(new[] { "I18N.CJK.dll", "I18N.West.dll", "I18N.dll" }, I18n(dir, app, "-l", "WEST,Cjk"));

            // An unknown name fails the link and is named in the output.
            var (code, output) = Link(dir, "-a", app, "-d", Mono45, "-l", "west,klingon");
            Assert.Equal(1, code);
            Assert.Contains("klingon", output);
        }
    }
}
