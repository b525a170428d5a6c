/*
 * Links a small program and its library, then checks which types and members survive and that the
 * stripped program still runs under mono with the same output. Also covers linking a library as
 * the root, the -c and -p actions, module id regeneration, facades, a missing reference and the
 * marking rules for virtual, interface, enum, attribute, static constructor, property and event
 * members.
 */
using System.IO;
using System.Linq;
using Mono.Cecil;
using Xunit;
using static AlreTro.Tests.Harness;

namespace AlreTro.Tests
{
    public class LinkingTests
    {
        /// <summary>
        /// Square is reached only through IShape and through Console.WriteLine(object), so Area and
        /// ToString must be kept through the interface and the override. NeverCalled, Unused and
        /// Dead have no callers. Point.Unused is never read, yet the test expects it kept.
        /// </summary>
        const string LibSource = @"namespace Lib {
  public interface IShape { double Area(); }
  public struct Point { public int X; public int Y; public int Unused; }
  public class Square : IShape { double s; public Square(double s) { this.s = s; } public double Area() => s * s;
    public override string ToString() => ""Square "" + s; public void NeverCalled() {} }
  public class Unused { public void Foo() {} }
  public static class Helper { public static Point Make(int x) => new Point { X = x, Y = 2 * x }; public static int Dead() => 1; }
}";
        /// <summary>
        /// Expected output: Square(3).Area() is 3*3 = 9, ToString gives "Square 3", and Make(4).Y
        /// is 2*4 = 8, so "9\nSquare 3\n8\n".
        /// </summary>
        const string AppSource = @"class App { static void Main() { Lib.IShape s = new Lib.Square(3);
  System.Console.WriteLine(s.Area()); System.Console.WriteLine(s); System.Console.WriteLine(Lib.Helper.Make(4).Y); } }";

        static string Build(string dir)
        {
            Compile(dir, "Lib.dll", LibSource);
            return Compile(dir, "App.exe", AppSource, "-r:Lib.dll");
        }

        [Fact]
        public void ProgramIsStrippedAndStillRuns()
        {
            var dir = NewDir();
            var app = Build(dir);
            // The exe given with -a is the root, so marking starts from what App uses.
            Assert.Equal(0, Link(dir, "-a", app, "-d", Mono45, "-l", "none").Code);

            var lib = Path.Combine(dir, "out", "Lib.dll");
            Has(lib, "Lib.Square::ToString", "Lib.Square::Area", "Lib.IShape::Area", "Lib.Point::Unused", "Lib.Helper::Make");
            Lacks(lib, "Lib.Unused", "Lib.Square::NeverCalled", "Lib.Helper::Dead");
            // With the default core action only App.exe and Lib.dll are written; mscorlib is not
            // written to the output at all.
            Assert.Equal(new[] { "App.exe", "Lib.dll" }, Directory.GetFiles(Path.Combine(dir, "out")).Select(Path.GetFileName).OrderBy(f => f));
            Assert.Equal("9\nSquare 3\n8\n", Run("mono", "out/App.exe", dir).Output);
        }

        [Fact]
        public void LibraryKeepsEveryType()
        {
            var dir = NewDir();
            // With a library as the root, every member stays, even those no code calls.
            var lib = Compile(dir, "Lib.dll", LibSource);
            Assert.Equal(0, Link(dir, "-a", lib, "-d", Mono45, "-l", "none").Code);
            Has(Path.Combine(dir, "out", "Lib.dll"), "Lib.Unused::Foo", "Lib.Helper::Dead", "Lib.Square::NeverCalled");
        }

        [Fact]
        public void CoreAndAssemblyActions()
        {
            var dir = NewDir();
            var app = Build(dir);
            var output = Path.Combine(dir, "out");
            // -c copy writes mscorlib unchanged, byte for byte.
            Link(dir, "-a", app, "-d", Mono45, "-l", "none", "-c", "copy");
            Assert.Equal(File.ReadAllBytes(Path.Combine(Mono45, "mscorlib.dll")), File.ReadAllBytes(Path.Combine(output, "mscorlib.dll")));

            // The folder is cleared so the absence of mscorlib below is not hidden by the earlier
            // copy.
            Directory.Delete(output, true);
            // -p copy,Lib sets the action for Lib alone. Lib is written unchanged while App is
            // still linked, losing its never-called default constructor, and mscorlib is still not
            // written.
            Link(dir, "-a", app, "-d", Mono45, "-l", "none", "-p", "copy,Lib");
            Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "Lib.dll")), File.ReadAllBytes(Path.Combine(output, "Lib.dll")));
            Lacks(Path.Combine(output, "App.exe"), "App::.ctor");
            Assert.False(File.Exists(Path.Combine(output, "mscorlib.dll")));

            // -c link strips mscorlib to under half its size but keeps the Console.WriteLine and
            // Object.ToString that the program needs.
            Link(dir, "-a", app, "-d", Mono45, "-l", "none", "-c", "link");
            var corlib = Path.Combine(output, "mscorlib.dll");
            Assert.True(new FileInfo(corlib).Length < new FileInfo(Path.Combine(Mono45, "mscorlib.dll")).Length / 2);
            Has(corlib, "System.Console::WriteLine", "System.Object::ToString");
        }

        [Fact]
        public void ModuleIdIsRegeneratedUnlessDisabled()
        {
            var dir = NewDir();
            var app = Build(dir);
            // The id is read from the compiled App before linking. A default link changes it, and
            // --disable-regen-guid keeps it equal.
            var mvid = ModuleDefinition.ReadModule(app).Mvid;
            Link(dir, "-a", app, "-d", Mono45, "-l", "none");
            Assert.NotEqual(mvid, ModuleDefinition.ReadModule(Path.Combine(dir, "out", "App.exe")).Mvid);
            Link(dir, "-a", app, "-d", Mono45, "-l", "none", "--disable-regen-guid");
            Assert.Equal(mvid, ModuleDefinition.ReadModule(Path.Combine(dir, "out", "App.exe")).Mvid);
        }

        [Fact]
        public void FacadeIsWrittenUnlessDisabled()
        {
            var dir = NewDir();
            const string thing = "namespace Shapes { public class Thing { public override string ToString() => \"thing\"; } }";
            Directory.CreateDirectory(Path.Combine(dir, "ref"));
            // App compiles against ref/Facade.dll, which defines Thing itself. The Facade.dll
            // later built in dir only forwards Thing to Impl.dll, so at link time App's reference
            // leads through a forwarding assembly.
            Compile(dir, "ref/Facade.dll", thing);
            Compile(dir, "Impl.dll", thing);
            var app = Compile(dir, "App.exe", "class App { static void Main() { System.Console.Write(new Shapes.Thing()); } }", "-r:ref/Facade.dll");
            Compile(dir, "Facade.dll", "[assembly: System.Runtime.CompilerServices.TypeForwardedTo(typeof(Shapes.Thing))]", "-r:Impl.dll");

            Link(dir, "-a", app, "-d", Mono45, "-l", "none");
            // Console.Write adds no newline, so the run must print exactly "thing", with
            // Facade.dll written or not.
            Assert.True(File.Exists(Path.Combine(dir, "out", "Facade.dll")));
            Assert.Equal("thing", Run("mono", "out/App.exe", dir).Output);

            Directory.Delete(Path.Combine(dir, "out"), true);
            Link(dir, "-a", app, "-d", Mono45, "-l", "none", "--disable-keep-facades");
            Assert.False(File.Exists(Path.Combine(dir, "out", "Facade.dll")));
            Assert.Equal("thing", Run("mono", "out/App.exe", dir).Output);
        }

        [Fact]
        public void MissingReferenceFailsNamingIt()
        {
            var dir = NewDir();
            var app = Build(dir);
            // Lib.dll is removed after App was built against it, so App's reference cannot
            // resolve. The message quotes the assembly's name, hence the open quote before Lib.
            File.Delete(Path.Combine(dir, "Lib.dll"));
            var (code, output) = Link(dir, "-a", app, "-d", Mono45);
            Assert.Equal(1, code);
            Assert.Contains("Fatal error in Unity CIL Linker", output);
            Assert.Contains("Failed to resolve assembly: 'Lib", output);
        }

        [Fact]
        public void MarkingKeepsWhatTheKeptCodeNeeds()
        {
            var dir = NewDir();
            // Name is called through Base, so Derived's override stays, while Unused is never
            // called and goes from both classes. Dispose is reached through using. Never is never
            // called, so it goes from the interface and from Impl. Using Color.Green keeps every
            // enum field, including value__. The attribute's Kind is set on Main. Stat's static
            // constructor sets Value. Prop's Size is used and its event is subscribed, while Other
            // is not.
            var app = Compile(dir, "App.exe", @"using System;
abstract class Base { public abstract string Name(); public virtual void Unused() {} }
class Derived : Base { public override string Name() => ""derived""; public override void Unused() {} }
interface IUnusedMethod { void Never(); }
class Impl : IUnusedMethod, IDisposable { public void Never() {} void IDisposable.Dispose() { Console.WriteLine(""disposed""); } }
enum Color { Red, Green }
[AttributeUsage(AttributeTargets.All)] class TagAttribute : Attribute { public Type Kind; }
class Stat { public static readonly int Value; static Stat() { Value = 7; } }
class Prop { public int Size { get; set; } public int Other { get; set; } public event Action Changed; }
class App {
  [Tag(Kind = typeof(Color))] static void Main() {
    Base b = new Derived(); Console.WriteLine(b.Name());
    using (new Impl()) {}
    Func<int, int> f = x => x + Stat.Value; Console.WriteLine(f(1) + "" "" + Color.Green);
    var prop = new Prop { Size = 3 }; prop.Changed += () => {}; Console.WriteLine(prop.Size);
  } }");
            Assert.Equal(0, Link(dir, "-a", app, "-d", Mono45, "-l", "none").Code);
            var output = Path.Combine(dir, "out", "App.exe");
            Has(output, "Derived::Name", "Impl::System.IDisposable.Dispose", "Color::Red", "Color::value__", "TagAttribute::Kind",
                "Stat::.cctor", "Prop::Size", "Prop::get_Size", "Prop::remove_Changed");
            Lacks(output, "Derived::Unused", "Base::Unused", "IUnusedMethod::Never", "Impl::Never", "Prop::Other", "Prop::get_Other");
            // The lambda gives f(1) = 1 + 7 = 8, which prints next to Color.Green as "8 Green".
            Assert.Equal("derived\ndisposed\n8 Green\n3\n", Run("mono", "out/App.exe", dir).Output);
        }
    }
}
