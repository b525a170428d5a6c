/*
 * Tests the linker's command line in two ways. RunLinker starts the built executable under mono
 * for the cases that end the process (help, version, unknown or legacy arguments, no root), and
 * checks the exit code and printed text. LinkerOptions.InitAndSetup and Link run in this process,
 * so the parsed static fields and in-process failures can be inspected directly. Help, version and
 * a missing root all exit with 1, and help must show alias forms and summaries but leave out
 * hidden options.
 */
using System.Linq;
using Xunit;
using static AlreTro.Tests.Harness;

namespace AlreTro.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void NoArgumentAndHelpPrintTheOptionsWithoutHiddenOnes()
        {
            // The empty string means no arguments at all, and it must give the same help and exit
            // code as an explicit --help.
            foreach (var arguments in new[] { "", "--help" })
            {
                var (code, output) = RunLinker(arguments);
                Assert.Equal(1, code);
                Assert.Contains("--search-directory, -d", output);
                Assert.Contains("Link from an XML descriptor", output);
                Assert.DoesNotContain("--parameter", output);
                // The trailing space keeps this check from matching a longer option name that
                // begins with the same letters.
                Assert.DoesNotContain("--g ", output);
            }
        }

        [Fact]
        public void VersionPrintsTheLinkerVersion()
        {
            // The long form and its alias must behave the same.
            foreach (var arguments in new[] { "--version", "-v" })
            {
                var (code, output) = RunLinker(arguments);
                Assert.Equal(1, code);
                Assert.Contains("Unity CIL Linker Version 1.0.0.0", output);
            }
        }

        [Fact]
        public void UnknownArgumentIsReported()
        {
            var (code, output) = RunLinker("--frobnicate");
            Assert.Equal(1, code);
            Assert.Contains("Unknown arguments :", output);
            Assert.Contains("--frobnicate", output);
        }

        [Fact]
        public void LegacyOptionsNameTheirReplacement()
        {
            // Each legacy short option is given a value and must fail naming the option that
            // replaces it; only a nonzero exit is required here, not exactly 1.
            foreach (var (option, replacement) in new[] { ("-g", "--disable-regen-guid"), ("-b", "--link-symbols"), ("-t", "--disable-keep-facades") })
            {
                var (code, output) = RunLinker(option + " true");
                Assert.NotEqual(0, code);
                Assert.Contains("Please use " + replacement, output);
            }
        }

        [Fact]
        public void OptionsWithoutARootPrintTheErrorAndHelp()
        {
            // An output and a search directory alone name nothing to link from, so setup fails,
            // prints the error and then the help listing.
            var (code, output) = RunLinker("-o out -d .");
            Assert.Equal(1, code);
            Assert.Contains("Error: No resolver was created (use --include-link-xml, --include-assembly or --include-x-api)", output);
            Assert.Contains("--search-directory, -d", output);
        }

        [Fact]
        public void ParameterOptionIsNotImplemented()
        {
            // Going by the expected message, -m is a form of --parameter. Link runs in this
            // process, so the fatal error comes back as return code 1 with its text captured from
            // Console.Out.
            var (code, output) = Link(NewDir(), "-a", "App.exe", "-m", "x");
            Assert.Equal(1, code);
            Assert.Contains("Fatal error in Unity CIL Linker", output);
            Assert.Contains("Support for --parameter is not implemented yet", output);
        }

        [Fact]
        public void OptionsTakeAliasesEqualsSignsRepeatsAndCommas()
        {
            // Worked example: "-p copy,Foo" splits at the comma and later -p uses append, giving
            // copy, Foo, link, Bar. "My.Step, MyAssembly" stays one value because white space
            // follows its comma. "LINK" parses case-insensitively to AssemblyAction.Link.
            // "--link-symbols" is a bool flag, and "-o=out" uses the equals form.
            Assert.True(LinkerOptions.InitAndSetup(new[] { "-d", "a", "--search-directory=b", "-p", "copy,Foo", "-p", "link", "-p", "Bar",
                "-s", "My.Step, MyAssembly", "-c", "LINK", "--link-symbols", "-o=out" }));
            Assert.Equal(new[] { "a", "b" }, LinkerOptions.SearchDirectory);
            Assert.Equal(new[] { "copy", "Foo", "link", "Bar" }, LinkerOptions.AdditionalAction);
            Assert.Equal(new[] { "My.Step, MyAssembly" }, LinkerOptions.CustomStep);
            Assert.Equal(Mono.Linker.AssemblyAction.Link, LinkerOptions.CoreAction);
            Assert.True(LinkerOptions.LinkSymbols);
            Assert.False(LinkerOptions.DisableRegenGuid);
            Assert.Equal("out", LinkerOptions.Out);
            // NameFor maps a field name to its option by putting a hyphen before each inner
            // capital and lower-casing: IncludeXApi gives --include-x-api.
            Assert.Equal("--include-x-api", LinkerOptions.NameFor("IncludeXApi"));

            // Values from the earlier parse do not carry over, and what no option takes fails setup.
            Assert.False(LinkerOptions.InitAndSetup(new[] { "-o", "x", "stray" }));
            // SearchDirectory held a and b after the first call, so null here shows the static
            // fields are reset on each setup.
            Assert.Null(LinkerOptions.SearchDirectory);
        }
    }
}
