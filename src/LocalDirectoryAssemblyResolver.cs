using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Threading;
using Mono.Cecil;

namespace AlreTro
{

    /// <summary>
    /// Looks up assemblies by simple name in the search directories, then asks ResolveFailure
    /// handlers, and throws when neither finds one.
    /// </summary>
    public abstract class LocalDirectoryAssemblyResolver : Mono.Linker.AssemblyResolver
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        ReaderParameters reader_parameters;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        AssemblyResolveEventHandler ResolveFailure_;

        internal ReaderParameters ReaderParameters
        {
            get
            {
                return reader_parameters;
            }
            set
            {
                reader_parameters = value;
            }
        }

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

        public event AssemblyResolveEventHandler ResolveFailure
        {
            add
            {
                AssemblyResolveEventHandler handler;

                // Lock-free update: retry until the field still holds the delegate that was read,
                // so a concurrent add or remove is never lost.
                do
                {
                    handler = ResolveFailure_;
                }
                while(Interlocked.CompareExchange(ref ResolveFailure_, (AssemblyResolveEventHandler)System.Delegate.Combine(handler, value), handler) != handler);
            }
            remove
            {
                AssemblyResolveEventHandler handler;

                do
                {
                    handler = ResolveFailure_;
                }
                while(Interlocked.CompareExchange(ref ResolveFailure_, (AssemblyResolveEventHandler)System.Delegate.Remove(handler, value), handler) != handler);
            }
        }
        // End of hack

        private AssemblyDefinition GetAssembly (string file, ReaderParameters parameters)
        {
            // References of the loaded module resolve through this resolver. This sets the
            // resolver on the passed object itself, so a shared ReaderParameters keeps it
            // afterwards.
            if (parameters.AssemblyResolver == null)
                    parameters.AssemblyResolver = this;

            return ModuleDefinition.ReadModule (file, parameters).Assembly;
        }

        public override AssemblyDefinition Resolve (AssemblyNameReference name)
        {
            return Resolve (name, reader_parameters ?? new ReaderParameters ());
        }

        public override AssemblyDefinition Resolve (AssemblyNameReference name, ReaderParameters parameters)
        {
            if (name == null)
                throw new ArgumentNullException ("name");

            // Null parameters fall back to the configured ReaderParameters, then to defaults.
            if (parameters == null)
                parameters = reader_parameters ?? new ReaderParameters ();

            AssemblyDefinition assembly = SearchDirectory (name, GetSearchDirectories (), parameters);
            if (assembly != null)
                return assembly;
            // Handlers run only after every directory has failed. A null from them still ends in
            // AssemblyResolutionException.
            if (ResolveFailure_ != null)
            {
                assembly = ResolveFailure_(this, name);

                if (assembly != null)
                    return assembly;
            }

            throw new AssemblyResolutionException (name);
        }

 
        protected virtual AssemblyDefinition SearchDirectory(AssemblyNameReference name, IEnumerable<string> directories, ReaderParameters parameters)
        {
            // Precedence: earlier directories win over later ones. Within one directory, .exe (or
            // .winmd) wins over .dll.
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
