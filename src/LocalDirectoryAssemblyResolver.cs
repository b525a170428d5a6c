/*
 * Resolves assemblies by looking for files named after the assembly in the search directories and
 * reading the first usable one with Cecil. Every Resolve overload funnels into
 * Resolve(AssemblyNameReference, ReaderParameters), which is virtual, so a subclass override also
 * sees calls made through the string and single-argument forms. When no file matches, the
 * ResolveFailure handlers get a chance before AssemblyResolutionException is thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Cecil;

namespace AlreTro
{

    public abstract class LocalDirectoryAssemblyResolver : Mono.Linker.AssemblyResolver
    {
        internal ReaderParameters ReaderParameters { get; set; }

        protected LocalDirectoryAssemblyResolver()
        {
        }

        // Hacked in from upstream BaseAssemblyResolver to get the base search directory
        public virtual AssemblyDefinition Resolve (string fullName)
        {
            return Resolve (fullName, new ReaderParameters ());
        }

        public virtual AssemblyDefinition Resolve (string fullName, ReaderParameters parameters)
        {
            if (fullName == null)
                throw new ArgumentNullException ("fullName");

            return Resolve (AssemblyNameReference.Parse (fullName), parameters);
        }

        public event AssemblyResolveEventHandler ResolveFailure;
        // End of hack

        private AssemblyDefinition GetAssembly (string file, ReaderParameters parameters)
        {
            // With this resolver attached, Cecil resolves the module's own references through the
            // same directories; the field is set on the caller's parameters object.
            if (parameters.AssemblyResolver == null)
                parameters.AssemblyResolver = this;

            return ModuleDefinition.ReadModule (file, parameters).Assembly;
        }

        public override AssemblyDefinition Resolve (AssemblyNameReference name)
        {
            return Resolve (name, ReaderParameters ?? new ReaderParameters ());
        }

        public override AssemblyDefinition Resolve (AssemblyNameReference name, ReaderParameters parameters)
        {
            if (name == null)
                throw new ArgumentNullException ("name");

            // A null argument falls back to the ReaderParameters property, then to fresh defaults.
            if (parameters == null)
                parameters = ReaderParameters ?? new ReaderParameters ();

            AssemblyDefinition assembly = SearchDirectory (name, GetSearchDirectories (), parameters);
            if (assembly != null)
                return assembly;
            if (ResolveFailure != null)
            {
                // With several handlers attached, the delegate call returns the last handler's
                // result.
                assembly = ResolveFailure(this, name);

                if (assembly != null)
                    return assembly;
            }

            throw new AssemblyResolutionException (name);
        }

 
        /// <summary>
        /// Directories are tried in order, and within each directory the extensions in order. For
        /// "Foo" with directories A then B, it checks A/Foo.exe, A/Foo.dll, B/Foo.exe and
        /// B/Foo.dll, and the first file that reads wins. Files that throw BadImageFormatException
        /// are skipped, and null means nothing matched.
        /// </summary>
        protected virtual AssemblyDefinition SearchDirectory(AssemblyNameReference name, IEnumerable<string> directories, ReaderParameters parameters)
        {
            var extensions = name.IsWindowsRuntime ? new[] { ".winmd", ".dll" } : new[] { ".exe", ".dll" };

            foreach (var directory in directories)
            {
                foreach (var extension in extensions)
                {
                    string file = Path.Combine(directory, name.Name + extension);
                    if (!File.Exists(file))
                        continue;
                    try {
                        return this.GetAssembly(file, parameters);
                    } catch (System.BadImageFormatException) {
                        continue;
                    }
                }
            }

            return null;
        }
    }
}
