/*
 * Tests the Unity-specific linker behaviour end to end. Each test compiles small C# sources into a
 * fresh directory with the shared Harness helpers and runs the linker with command-line options.
 * It then checks which members survive under "out" with Has and Lacks, or runs the linked program
 * under mono. Game sources get a minimal UnityEngine namespace prepended so that engine base types
 * and the Preserve attribute resolve. Some tests call UnityAnnotationStore and the stub step
 * directly instead of linking, and StubMakeStep is loaded by name through the -s option.
 */
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;
using Xunit;
using static AlreTro.Tests.Harness;

namespace AlreTro.Tests
{
    /// <summary>A custom step (-s) that asks for Lib.Helper.Make's body to be stubbed.</summary>
    public class StubMakeStep : IStep
    {
        /// <summary>
        /// Looks up Lib.Helper in the Lib assembly and marks its Make method as Force-stubbed.
        /// Single throws if Make is missing or overloaded. The cast throws InvalidCastException
        /// unless the context's annotations are a UnityAnnotationStore.
        /// </summary>
        public void Process(LinkContext context)
        {
            var make = context.GetType("Lib.Helper, Lib").Methods.Single(m => m.Name == "Make");
            ((UnityAnnotationStore)context.Annotations).SetStubbed(make, StubAction.Force);
        }
    }

    public class UnityStepsTests
    {
        /// <summary>
        /// A minimal engine prepended to every Game source. Native carries Preserve and mixes an
        /// IntPtr field with an int field for the IntPtr test, and Program supplies the entry point
        /// that Game selects with -main:Program.
        /// </summary>
        const string Engine = @"namespace UnityEngine {
  public class Object { }
  public class MonoBehaviour : Object { }
  public class ScriptableObject : Object { }
  public class PreserveAttribute : System.Attribute { }
  [Preserve] public class Native { public System.IntPtr ptr; public int other; }
}
public class Program { public static void Main() { } }
";

        /// <summary>
        /// Compiles Engine plus the test's source into Game.exe in dir and returns the path the
        /// linker takes as input.
        /// </summary>
        static string Game(string dir, string source) => Compile(dir, "Game.exe", Engine + source, "-main:Program");

        /// <summary>
        /// The linker writes its results into dir/out, so every check of linked output goes through
        /// this path; the file defaults to the game assembly.
        /// </summary>
        static string Output(string dir, string file = "Game.exe") => Path.Combine(dir, "out", file);

        [Fact]
        public void EngineScriptsKeepTheirMethodsAndSerializedFields()
        {
            var dir = NewDir();
            // Settings and Inner are reached only through serialized fields (Player.settings, then
            // Settings.inner, then Inner.depth), and Pool<T> covers generic field types. Plain
            // derives from nothing in the engine and is never used, so it is the control that must
            // be removed.
            var game = Game(dir, @"public class Settings { public int volume; public Inner inner; }
public class Inner { public float depth; }
public class Player : UnityEngine.MonoBehaviour { public Settings settings; void Update() {} }
public class Config : UnityEngine.ScriptableObject { public string title; void OnEnable() {} }
public class Pool<T> : UnityEngine.MonoBehaviour { public T item; public T[] items; }
public class Plain { public int x; }");
            Assert.Equal(0, Link(dir, "-a", game, "-d", Mono45, "-l", "none").Code);
            Has(Output(dir), "Player::.ctor", "Player::Update", "Player::settings", "Settings::volume", "Settings::inner", "Inner::depth",
                "Config::.ctor", "Config::OnEnable", "Config::title", "Pool`1::item", "Pool`1::items");
            Lacks(Output(dir), "Plain");
        }

        [Fact]
        public void PreserveAttributeKeepsTypesAndMembers()
        {
            var dir = NewDir();
            // MyKeep derives from PreserveAttribute, so a subclass of the attribute must count as
            // Preserve too. Kept checks that a type-level Preserve keeps the constructor and the
            // nested type but not the unmarked method NotPreserved. Members checks a marked
            // method, field and property, where the property keeps both accessors.
            var game = Game(dir, @"public class MyKeep : UnityEngine.PreserveAttribute { }
[UnityEngine.Preserve] public class Kept { public class Nested { } public void NotPreserved() {} }
[MyKeep] public class KeptToo { }
public class Members { [UnityEngine.Preserve] public void M() {} [UnityEngine.Preserve] public int F; [UnityEngine.Preserve] public int P { get; set; } public void Other() {} }
public class Dropped { }");
            Link(dir, "-a", game, "-d", Mono45, "-l", "none");
            Has(Output(dir), "Kept::.ctor", "Kept/Nested::.ctor", "KeptToo::.ctor", "Members::M", "Members::F", "Members::get_P", "Members::set_P");
            Lacks(Output(dir), "Kept::NotPreserved", "Members::Other", "Dropped");

            // Second case: an assembly-level Preserve on All.dll must keep B, which App never
            // references. The attribute is declared inside All.dll itself rather than taken from
            // Game.
            var lib = Compile(dir, "All.dll", "[assembly: UnityEngine.Preserve] namespace UnityEngine { public class PreserveAttribute : System.Attribute { } } public class A { } public class B { }");
            var app = Compile(dir, "App.exe", "class App { static void Main() { new A(); } }", "-r:All.dll");
            Link(dir, "-a", app, "-d", Mono45, "-l", "none");
            Has(Output(dir, "All.dll"), "A", "B::.ctor");
        }

        [Fact]
        public void IntPtrFieldsOfEngineTypesAreKept()
        {
            var dir = NewDir();
            // An empty source links only the engine. Native is kept through Preserve, yet only its
            // IntPtr field survives, so a type-level Preserve alone does not keep fields.
            Link(dir, "-a", Game(dir, ""), "-d", Mono45, "-l", "none");
            Has(Output(dir), "UnityEngine.Native::ptr");
            Lacks(Output(dir), "UnityEngine.Native::other");
        }

        [Fact]
        public void UnresolvedBaseAndFieldTypesFailWithTheApiLevelHint()
        {
            var dir = NewDir();
            // Both scripts are compiled against old/Engine.dll, which defines System.Game.Base and
            // FieldType. The top-level Engine.dll has neither, and the test expects both to be
            // unresolvable at link time.
            Directory.CreateDirectory(Path.Combine(dir, "old"));
            const string engine = "namespace UnityEngine { public class MonoBehaviour { } } public class FieldType { }";
            Compile(dir, "old/Engine.dll", engine + " namespace System.Game { public class Base : UnityEngine.MonoBehaviour { } }");
            Compile(dir, "Engine.dll", "namespace UnityEngine { public class MonoBehaviour { } }");
            var script = Compile(dir, "Script.exe", "public class Script : System.Game.Base { } class P { static void Main() { } }", "-r:old/Engine.dll");
            var field = Compile(dir, "Field.exe", "public class Script : UnityEngine.MonoBehaviour { public FieldType f; } class P { static void Main() { } }", "-r:old/Engine.dll");

            // Under NET_2_0 the failure exits with code 1 and gives no advice. Under
            // NET_2_0_Subset the same failure must add the hint to switch to .NET 2.0.
            var (code, output) = Link(dir, "-a", script, "-d", Mono45, "--api=NET_2_0");
            Assert.Equal(1, code);
            Assert.Contains("ERROR: Failed to resolve base type System.Game.Base for type Script in assembly Script.dll", output);
            Assert.DoesNotContain("Try switching", output);
            output = Link(dir, "-a", script, "-d", Mono45, "--api=NET_2_0_Subset").Output;
            Assert.Contains("Try switching to compatibility level '.NET 2.0'", output);
            (code, output) = Link(dir, "-a", field, "-d", Mono45, "--api=NET_2_0");
            Assert.Equal(1, code);
            Assert.Contains("failed to resolve field type FieldType in assembly Field", output);
        }

        [Fact]
        public void UnresolvedMethodGetsAThrowingStandIn()
        {
            var dir = NewDir();
            Directory.CreateDirectory(Path.Combine(dir, "new"));
            // The reverse mismatch: App is compiled against new/Lib.dll, which has Foo.Bar, while
            // the Lib.dll found at link time lacks it. Linking must still succeed and add a Bar to
            // the output Lib.dll whose body throws NotSupportedException. App catches that
            // exception and prints "NotSupported".
            Compile(dir, "new/Lib.dll", "namespace Lib { public class Foo { public static void Bar() { } } }");
            Compile(dir, "Lib.dll", "namespace Lib { public class Foo { } }");
            var app = Compile(dir, "App.exe", @"class App { static void Main() {
  try { Lib.Foo.Bar(); } catch (System.NotSupportedException) { System.Console.Write(""NotSupported""); } } }", "-r:new/Lib.dll");
            Assert.Equal(0, Link(dir, "-a", app, "-d", Mono45, "-l", "none").Code);
            Has(Output(dir, "Lib.dll"), "Lib.Foo::Bar");
            Assert.Equal("NotSupported", Run("mono", "out/App.exe", dir).Output);
        }

        /// <summary>
        /// Shared by three tests; when Make is left intact, App prints "4", the X of Make(4).
        /// </summary>
        const string LibSource = "namespace Lib { public struct Point { public int X; } public static class Helper { public static Point Make(int x) => new Point { X = x }; } }";
        const string AppSource = "class App { static void Main() { System.Console.Write(Lib.Helper.Make(4).X); } }";

        [Fact]
        public void LinkSymbolsWritesTheSymbolsThatWereRead()
        {
            var dir = NewDir();
            Compile(dir, "Lib.dll", LibSource);
            // Compiling with -debug gives an assembly with symbols. Reading it with ReadSymbols
            // and writing it with a PortablePdbWriterProvider gives App.exe a portable PDB as
            // linker input.
            var mdb = Compile(dir, "mdb.exe", AppSource, "-debug -r:Lib.dll");
            var app = Path.Combine(dir, "App.exe");
            using (var module = ModuleDefinition.ReadModule(mdb, new ReaderParameters { ReadSymbols = true }))
                module.Write(app, new WriterParameters { WriteSymbols = true, SymbolWriterProvider = new PortablePdbWriterProvider() });

            Link(dir, "-a", app, "-d", Mono45, "-l", "none", "--link-symbols");
            using (var linked = ModuleDefinition.ReadModule(Output(dir, "App.exe"), new ReaderParameters { ReadSymbols = true }))
                Assert.True(linked.HasSymbols);

            // The first run's output is deleted so that an App.pdb left from the --link-symbols
            // run cannot hide a pdb written without that option.
            Directory.Delete(Path.Combine(dir, "out"), true);
            Link(dir, "-a", app, "-d", Mono45, "-l", "none");
            Assert.False(File.Exists(Output(dir, "App.pdb")));
        }

        [Fact]
        public void ReportHoldsTheDependencyGraph()
        {
            var dir = NewDir();
            Compile(dir, "Lib.dll", LibSource);
            var app = Compile(dir, "App.exe", AppSource, "-r:Lib.dll");
            // --enable-report must write linkreport.xml.gz, linkreport.html and a plain
            // linkreport.xml. The XML must hold an edge from App::Main to Lib.Helper::Make, the
            // call in AppSource.
            Assert.Equal(0, Link(dir, "-a", app, "-d", Mono45, "-l", "none", "--enable-report").Code);
            Assert.True(File.Exists(Output(dir, "linkreport.xml.gz")));
            Assert.True(File.Exists(Output(dir, "linkreport.html")));
            Assert.Contains("<edge b=\"System.Void App::Main()\" e=\"Lib.Point Lib.Helper::Make(System.Int32)\" />", File.ReadAllText(Output(dir, "linkreport.xml")));
        }

        [Fact]
        public void CryptoAndWebRequestTypesCreatedByNameAreKept()
        {
            var dir = NewDir();
            // Both types are chosen by a string at run time, so nothing in the IL references them.
            // With -c link the framework assemblies are written to out, and the test checks that
            // types creatable by name survive. These include HMACRIPEMD160 and MACTripleDES, which
            // the program never names.
            var app = Compile(dir, "App.exe", @"class App { static void Main() {
  System.Security.Cryptography.CryptoConfig.CreateFromName(""SHA256""); System.Net.WebRequest.Create(""http://localhost/""); } }", "-r:System.dll");
            Assert.Equal(0, Link(dir, "-a", app, "-d", Mono45, "-l", "none", "-c", "link").Code);
            Has(Output(dir, "mscorlib.dll"), "System.Security.Cryptography.SHA256Managed::.ctor", "System.Security.Cryptography.HMACRIPEMD160::.ctor",
                "System.Security.Cryptography.MACTripleDES::.ctor", "System.Security.Cryptography.DSASignatureDescription");
            Has(Output(dir, "System.Core.dll"), "System.Security.Cryptography.AesManaged::.ctor");
            Has(Output(dir, "System.dll"), "System.Net.HttpRequestCreator", "System.Net.FileWebRequestCreator");
        }

        [Fact]
        public void StubbedMethodBodyThrows()
        {
            var dir = NewDir();
            Compile(dir, "Lib.dll", LibSource);
            var app = Compile(dir, "App.exe", AppSource, "-r:Lib.dll");
            // The -s value gives the step's type and assembly, and the part after the colon places
            // it relative to the step named UnityMarkStep. Linking succeeds, and the stubbed Make
            // then throws when App runs, so its output contains NotSupportedException instead of
            // 4.
            Assert.Equal(0, Link(dir, "-a", app, "-d", Mono45, "-l", "none", "-s", "AlreTro.Tests.StubMakeStep, AlreTro.Tests:UnityMarkStep").Code);
            Assert.Contains("NotSupportedException", Run("mono", "out/App.exe", dir).Output);
        }

        [Fact]
        public void StubActionsMergeToTheOneThatChangesTheLeast()
        {
            // Merging keeps the action that changes the least: None beats both others, IfNotUsed
            // beats Force, and Force results only when both are Force. An undefined enum value
            // throws ArgumentException.
            Assert.Equal(StubAction.None, UnityAnnotationStore.ChooseStubActionWhichChangesTheLeast(StubAction.Force, StubAction.None));
            Assert.Equal(StubAction.None, UnityAnnotationStore.ChooseStubActionWhichChangesTheLeast(StubAction.None, StubAction.IfNotUsed));
            Assert.Equal(StubAction.IfNotUsed, UnityAnnotationStore.ChooseStubActionWhichChangesTheLeast(StubAction.Force, StubAction.IfNotUsed));
            Assert.Equal(StubAction.Force, UnityAnnotationStore.ChooseStubActionWhichChangesTheLeast(StubAction.Force, StubAction.Force));
            Assert.Throws<ArgumentException>(() => UnityAnnotationStore.ChooseStubActionWhichChangesTheLeast(StubAction.Force, (StubAction)7));

            // A bare MethodDefinition with no declaring type is enough as a key. The second
            // SetStubbed merges with the first instead of replacing it, and here Force then
            // IfNotUsed gives IfNotUsed.
            var store = new UnityAnnotationStore();
            var method = new MethodDefinition("M", MethodAttributes.Public, new TypeReference("System", "Void", null, null));
            store.SetStubbed(method, StubAction.Force);
            store.SetStubbed(method, StubAction.IfNotUsed);
            Assert.Equal(StubAction.IfNotUsed, store.GetStubAction(method));
        }

        [Fact]
        public void InterfaceImplementationByExplicitOverrideOrByName()
        {
            var dir = NewDir();
            var lib = Compile(dir, "Impl.dll", @"public interface IRun { void Run(); }
public class Explicit : IRun { void IRun.Run() { } }
public class Implicit : IRun { public void Run() { } }
public class NotVirtual { public void Run() { } }");
            using (var module = ModuleDefinition.ReadModule(lib))
            {
                var run = module.GetType("IRun").Methods[0];
                // Each class has exactly one non-constructor method, which Single picks. Explicit
                // implements IRun.Run through an explicit override and Implicit by a matching
                // public name. NotVirtual has the same name but does not implement IRun, so it
                // must not match.
                bool Implements(string type) => Steps.AddUnresolvedStubsStep.IsInterfaceImplementation(run, module.GetType(type).Methods.Single(m => !m.IsConstructor));
                Assert.True(Implements("Explicit"));
                Assert.True(Implements("Implicit"));
                Assert.False(Implements("NotVirtual"));
            }
        }
    }
}
