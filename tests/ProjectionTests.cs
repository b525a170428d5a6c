/*
 * Writes a minimal Windows Runtime metadata assembly with one generic interface to a fresh
 * directory, then resolves it together with the Harness.Mono45 corlib. The test checks that
 * WindowsRuntimeProjections maps IList`1 to IVector`1 and back again, and that String is left
 * unprojected.
 */
using System;
using System.IO;
using Mono.Cecil;
using Xunit;

namespace AlreTro.Tests
{
    public class ProjectionTests
    {
        [Fact]
        public void WindowsRuntimeTypesProjectBothWays()
        {
            var dir = Harness.NewDir();
            var name = new AssemblyNameDefinition("Windows", new Version(255, 255, 255, 255)) { IsWindowsRuntime = true };
            using (var windows = AssemblyDefinition.CreateAssembly(name, "Windows.winmd", ModuleKind.Dll))
            {
                var vector = new TypeDefinition("Windows.Foundation.Collections", "IVector`1",
                    TypeAttributes.Public | TypeAttributes.Interface | TypeAttributes.Abstract | TypeAttributes.WindowsRuntime);
                // The `1 suffix declares one generic parameter, so exactly one is added, matching
                // the arity of IList`1.
                vector.GenericParameters.Add(new GenericParameter("T", vector));
                windows.MainModule.Types.Add(vector);
                // Saved into dir so the resolver configured below can locate this assembly by the
                // name Windows.
                windows.Write(Path.Combine(dir, "Windows.winmd"));
            }

            var resolver = new UnityAssemblyResolver();
            resolver.AddSearchDirectory(dir);
            resolver.AddSearchDirectory(Harness.Mono45);
            var projections = new WindowsRuntimeProjections(resolver);
            // corlib comes from the same resolver the projections were built with.
            var corlib = resolver.Resolve(AssemblyNameReference.Parse("mscorlib")).MainModule;

            var projected = projections.ProjectToWindowsRuntime(corlib.GetType("System.Collections.Generic.IList`1"));
            Assert.Equal("Windows.Foundation.Collections.IVector`1", projected.FullName);
            Assert.Equal("System.Collections.Generic.IList`1", projections.ProjectToClr(projected).FullName);
            var text = corlib.GetType("System.String");
            // A type with no mapping comes back as the identical instance, which Assert.Same
            // checks by reference.
            Assert.Same(text, projections.ProjectToWindowsRuntime(text));
        }
    }
}
