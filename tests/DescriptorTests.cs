/*
 * Checks the descriptors that keep code by name: -x linker XML, -i API XML, a -f folder of files
 * named after assemblies, XML embedded as a resource, and the preserve and signature attributes.
 * Each test compiles LibSource into a fresh folder, links, then reads out/Lib.dll with Has and
 * Lacks. Except where BuildApp's App calls Lib.Used.Go, nothing calls Lib, so only what a
 * descriptor names stays.
 */
using System.IO;
using System.Linq;
using Xunit;
using static AlreTro.Tests.Harness;

namespace AlreTro.Tests
{
    public class DescriptorTests
    {
        /// <summary>
        /// Bar has two Baz overloads so a descriptor can pick one by signature; Outer has only a
        /// nested type, and Lib.Tools.T1 has only a private method.
        /// </summary>
        const string LibSource = @"namespace Lib {
  public class Whole { public int a; public void M() {} }
  public class Bar { public int count; public int other; public void Baz() {} public void Baz(string s) {} public void Qux() {} public event System.Action Changed; public int Size { get; set; } }
  public class Outer { public class Inner { public void N() {} } }
  public class NotListed { }
  public class Used { public static void Go() {} }
}
namespace Lib.Tools { public class T1 { void X() {} } }";

        /// <summary>
        /// A type element with no children keeps the whole type, while children keep only the
        /// members named. Lib.Missing does not exist, and the link must still succeed. The
        /// namespace element keeps every type in Lib.Tools.
        /// </summary>
        const string Keep = @"<linker><assembly fullname=""Lib"">
  <type fullname=""Lib.Whole""/>
  <type fullname=""Lib.Bar""><method name=""Qux""/><field name=""count""/></type>
  <type fullname=""Lib.Missing""/>
  <namespace fullname=""Lib.Tools""/>
</assembly></linker>";

        static string Lib(string dir) => Path.Combine(dir, "out", "Lib.dll");

        [Fact]
        public void XmlDescriptorKeepsWhatItNames()
        {
            var dir = NewDir();
            Compile(dir, "Lib.dll", LibSource);
            File.WriteAllText(Path.Combine(dir, "keep.xml"), Keep);
            // The -d dir lets Lib resolve from the test folder, and "-l none" keeps I18N
            // assemblies out of the output.
            Assert.Equal(0, Link(dir, "-x", Path.Combine(dir, "keep.xml"), "-d", dir, "-d", Mono45, "-l", "none").Code);
            Has(Lib(dir), "Lib.Whole::M", "Lib.Whole::a", "Lib.Bar::Qux", "Lib.Bar::count", "Lib.Tools.T1::X");
            // Baz and other go because Bar's element names only Qux and count; Outer goes because
            // nothing names it.
            Lacks(Lib(dir), "Lib.Bar::Baz", "Lib.Bar::other", "Lib.NotListed", "Lib.Outer", "Lib.Used");
        }

        [Fact]
        public void ApiDescriptorKeepsTheListedClassesAndMembers()
        {
            var dir = NewDir();
            Compile(dir, "Lib.dll", LibSource);
            // The API format nests namespace, class and nested class elements, and names methods
            // and constructors as "ReturnType Name(ParameterTypes)". Properties and events are
            // named alone, yet the Has line expects their accessors kept.
            File.WriteAllText(Path.Combine(dir, "api.xml"), @"<assemblies><assembly name=""Lib""><namespaces><namespace name=""Lib""><classes>
  <class name=""Bar"" type=""class""><fields><field name=""other""/></fields><constructors><constructor name=""Void .ctor()""/></constructors>
    <methods><method name=""Void Baz(System.String)""/></methods><properties><property name=""Size""/></properties><events><event name=""Changed""/></events></class>
  <class name=""Outer"" type=""class""><classes><class name=""Inner"" type=""class""><methods><method name=""Void N()""/></methods></class></classes></class>
</classes></namespace></namespaces></assembly></assemblies>");
            Assert.Equal(0, Link(dir, "-i", Path.Combine(dir, "api.xml"), "-d", dir, "-d", Mono45, "-l", "none").Code);
            Has(Lib(dir), "Lib.Bar::other", "Lib.Bar::.ctor", "Lib.Bar::Baz", "Lib.Bar::get_Size", "Lib.Bar::set_Size", "Lib.Bar::add_Changed", "Lib.Outer/Inner::N");
            // count and Qux are Bar members the API file leaves out, and Whole is not listed at
            // all.
            Lacks(Lib(dir), "Lib.Bar::count", "Lib.Bar::Qux", "Lib.Whole");
        }

        /// <summary>
        /// App calls Lib.Used.Go, so Lib is reached through the app; libOptions passes extra
        /// compiler options, such as an embedded resource.
        /// </summary>
        static string BuildApp(string dir, string libOptions = "")
        {
            Compile(dir, "Lib.dll", LibSource, libOptions);
            return Compile(dir, "App.exe", "class App { static void Main() { Lib.Used.Go(); } }", "-r:Lib.dll");
        }

        [Fact]
        public void DescriptorDirectoryAppliesAssemblyNamedFiles()
        {
            var dir = NewDir();
            var app = BuildApp(dir);
            Directory.CreateDirectory(Path.Combine(dir, "descriptors"));
            // The file name Lib.xml matches the assembly name Lib, which is how the folder's file
            // is tied to Lib.
            File.WriteAllText(Path.Combine(dir, "descriptors", "Lib.xml"), @"<linker><assembly fullname=""Lib""><type fullname=""Lib.NotListed""/></assembly></linker>");
            Link(dir, "-a", app, "-d", Mono45, "-l", "none", "-f", Path.Combine(dir, "descriptors"));
            Has(Lib(dir), "Lib.NotListed", "Lib.Used::Go");
            // The same link without -f drops NotListed, so only the folder's file kept it.
            Link(dir, "-a", app, "-d", Mono45, "-l", "none");
            Lacks(Lib(dir), "Lib.NotListed");
        }

        [Fact]
        public void EmbeddedDescriptorsApplyUnlessDisabled()
        {
            var dir = NewDir();
            File.WriteAllText(Path.Combine(dir, "keep.xml"), Keep);
            // The mcs form "-resource:file,name" embeds keep.xml in Lib under the resource name
            // Lib.xml.
            var app = BuildApp(dir, "-resource:keep.xml,Lib.xml");
            Link(dir, "-a", app, "-d", Mono45, "-l", "none");
            Has(Lib(dir), "Lib.Whole::M", "Lib.Used::Go");
            // With embedded descriptors turned off, Whole is no longer kept.
            Link(dir, "-a", app, "-d", Mono45, "-l", "none", "--disable-embedded-link-xml");
            Lacks(Lib(dir), "Lib.Whole");
        }

        [Fact]
        public void DescriptorOfAMissingAssemblyFailsNamingIt()
        {
            var dir = NewDir();
            // A missing type is tolerated (Lib.Missing above), but an assembly element whose
            // assembly cannot be found fails with exit 1 and names it.
            File.WriteAllText(Path.Combine(dir, "bad.xml"), @"<linker><assembly fullname=""Nowhere""/></linker>");
            var (code, output) = Link(dir, "-x", Path.Combine(dir, "bad.xml"), "-d", Mono45, "-l", "none");
            Assert.Equal(1, code);
            Assert.Contains("Nowhere", output);
        }

        [Fact]
        public void PreserveValuesSignaturesAndNestedTypes()
        {
            var dir = NewDir();
            Compile(dir, "Lib.dll", LibSource);
            // preserve="fields" keeps Whole's field but not M, "methods" keeps Used's Go, and
            // "nothing" keeps NotListed without its constructor. A signature picks the Baz(string)
            // overload and the field other by type and name. Outer/Inner uses '/' for a nested
            // type.
            File.WriteAllText(Path.Combine(dir, "keep.xml"), @"<linker><assembly fullname=""Lib"">
  <type fullname=""Lib.Whole"" preserve=""fields""/>
  <type fullname=""Lib.Used"" preserve=""methods""/>
  <type fullname=""Lib.NotListed"" preserve=""nothing""/>
  <type fullname=""Lib.Bar""><method signature=""System.Void Baz(System.String)""/><field signature=""System.Int32 other""/></type>
  <type fullname=""Lib.Outer/Inner""/>
</assembly></linker>");
            Link(dir, "-x", Path.Combine(dir, "keep.xml"), "-d", dir, "-d", Mono45, "-l", "none");
            Has(Lib(dir), "Lib.Whole::a", "Lib.Used::Go", "Lib.NotListed", "Lib.Bar::other", "Lib.Outer/Inner::N");
            Lacks(Lib(dir), "Lib.Whole::M", "Lib.NotListed::.ctor", "Lib.Bar::count", "Lib.Bar::Qux");
            // Members records names only, so Has cannot tell the overloads apart; counting the Baz
            // methods shows that the one left has one parameter.
            var bar = Mono.Cecil.ModuleDefinition.ReadModule(Lib(dir)).GetType("Lib.Bar");
            Assert.Equal(new[] { 1 }, bar.Methods.Where(m => m.Name == "Baz").Select(m => m.Parameters.Count));
        }
    }
}
