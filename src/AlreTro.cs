/*
 * Extends the Mono linker's link context for IL2CPP. Assemblies are read with reader parameters
 * that apply Windows Runtime projections and use a Windows Runtime aware metadata resolver, and
 * the resolver is given those same parameters. Unresolved types and methods are gathered in sets
 * that drop duplicates using comparers supplied by the caller. Referenced assemblies are listed in
 * the order a dependency component gives, and the first time an assembly is seen its symbols are
 * read, trying PDB and then MDB. Alongside sit a Windows platform check and two lists of type
 * names for web request support.
 */
using Mono.Cecil;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlreTro
{
    public class UnityLinkContext : Mono.Linker.LinkContext, Unity.IL2CPP.Common.IAssemblyLoader
    {
        readonly UnityAssemblyResolver _unityResolver;
        /// <summary>
        /// Stays null until the WindowsRuntimeProjections property is first read.
        /// </summary>
        WindowsRuntimeProjections _windowsRuntimeProjections;
        /// <summary>
        /// Both sets use the comparers passed to the constructor, so two references the comparer
        /// calls equal are kept once.
        /// </summary>
        HashSet<TypeReference> _unresolvedTypes;
        HashSet<MethodReference> _unresolvedMethods;
        readonly Unity.IL2CPP.IoCServices.IAssemblyDependencies _assemblyDependencies;
        string _descriptorDirectory;

        /// <summary>
        /// Builds a fresh resolver and hands off to the full constructor.
        /// </summary>
        public UnityLinkContext(Mono.Linker.Pipeline pipeline, IEqualityComparer<TypeReference> typeComparer, IEqualityComparer<MethodReference> methodComparer)
            : this(pipeline, new UnityAssemblyResolver(), typeComparer, methodComparer)
        {
        }

        public UnityLinkContext(Mono.Linker.Pipeline pipeline, UnityAssemblyResolver resolver, IEqualityComparer<TypeReference> typeComparer, IEqualityComparer<MethodReference> methodComparer)
            : base(pipeline, resolver, new ReaderParameters
            {
                AssemblyResolver = resolver,
                MetadataResolver = new Unity.IL2CPP.Common.WindowsRuntimeAwareMetadataResolver(resolver),
                ApplyWindowsRuntimeProjections = true
            }, new UnityAnnotationStore())
        {
            _unityResolver = resolver;
            _assemblyDependencies = new Unity.IL2CPP.AssemblyDependenciesComponent();
            _unresolvedTypes = new HashSet<TypeReference>(typeComparer);
            _unresolvedMethods = new HashSet<MethodReference>(methodComparer);

            // This runs after the base constructor has built ReaderParameters. It lets assemblies
            // the resolver reads on its own get the same projections and metadata resolver that
            // Load uses.
            resolver.ReaderParameters = ReaderParameters;
        }

        public WindowsRuntimeProjections WindowsRuntimeProjections
        {
            get
            {
                // Built on the first read and reused after that, so every caller shares one
                // instance tied to this context's resolver.
                if (_windowsRuntimeProjections == null)
                    _windowsRuntimeProjections = new WindowsRuntimeProjections(_unityResolver);
                return _windowsRuntimeProjections;
            }
        }

        /// <summary>
        /// Hides the base property with a typed view. The cast holds because the constructor passes
        /// a UnityAnnotationStore to the base.
        /// </summary>
        public new UnityAnnotationStore Annotations
        {
            get { return (UnityAnnotationStore)base.Annotations; }
        }

        public string DescriptorDirectory
        {
            get { return _descriptorDirectory; }
            set { _descriptorDirectory = value; }
        }

        public IEnumerable<TypeReference> UnresolvedTypes
        {
            get { return _unresolvedTypes; }
        }

        public IEnumerable<MethodReference> UnresolvedMethods
        {
            get { return _unresolvedMethods; }
        }

        public Unity.IL2CPP.IoCServices.IAssemblyDependencies AssemblyDependencies
        {
            get { return _assemblyDependencies; }
        }

        public void AddUnresolvedType(TypeReference type)
        {
            // Adding a reference the comparer treats as a duplicate leaves the set unchanged.
            _unresolvedTypes.Add(type);
        }

        public void AddUnresolvedMethod(MethodReference method)
        {
            _unresolvedMethods.Add(method);
        }

        /// <summary>
        /// Each reference name is resolved through Resolve in the order the dependency component
        /// returns. ToList runs every resolution now, not when the result is enumerated.
        /// </summary>
        public override ICollection<AssemblyDefinition> ResolveReferences(AssemblyDefinition assembly)
        {
            // monolinker relies on assembly ordering. all references must come before owning assemblies.
            return AssemblyDependencies.GetReferencedAssembliesFor(assembly).Select(reference => Resolve(reference.Name)).ToList();
        }

        public override AssemblyDefinition[] GetAssemblies()
        {
            // The store's assemblies are copied into a new array, so changes a caller makes to the
            // array do not reach the store.
            ICollection<AssemblyDefinition> all = Annotations.GetAssemblies();
            AssemblyDefinition[] ret = new AssemblyDefinition[all.Count];
            all.CopyTo(ret, 0);
            return ret;
        }

        public override void SafeReadSymbols(AssemblyDefinition assembly)
        {
            // Nothing is read when symbol linking is off, or when the main module already has
            // symbols, so calling this again does no work.
            if (!LinkSymbols)
                return;

            if (assembly.MainModule.HasSymbols)
                return;

            // PDB is tried first and returns once it succeeds, so MDB is tried only when some step
            // of the PDB attempt throws.
            try
            {
                var symbolReader = new Mono.Cecil.Pdb.PdbReaderProvider().GetSymbolReader(assembly.MainModule, assembly.MainModule.FileName);
                Annotations.AddSymbolReader(assembly, symbolReader, SymbolType.Pdb);
                assembly.MainModule.ReadSymbols(symbolReader);
                return;
            }
            catch
            {
                // Ignore any exceptions, we'll just try another symbol reader.
            }

            // If MDB also fails, the assembly is left without symbols and no error is raised.
            try
            {
                var symbolReader = new Mono.Cecil.Mdb.MdbReaderProvider().GetSymbolReader(assembly.MainModule, assembly.MainModule.FileName);
                Annotations.AddSymbolReader(assembly, symbolReader, SymbolType.Mdb);
                assembly.MainModule.ReadSymbols(symbolReader);
            }
            catch
            {
                // Ignore any exceptions.
            }
        }

        public AssemblyDefinition Load(string name)
        {
            // The name is handed straight to ReadAssembly as a file path, with the context's
            // projection-aware reader parameters.
            var assembly = AssemblyDefinition.ReadAssembly(name, ReaderParameters);

            // Caching lets later reference resolution return this same instance instead of reading
            // the file again.
            _unityResolver.CacheAssembly(assembly);

            // Symbols and the link action are set only the first time the context sees this
            // assembly.
            if (SeenFirstTime(assembly))
            {
                SafeReadSymbols(assembly);
                SetAction(assembly);
            }
            return assembly;
        }
    }

    static class Utilities
    {
        internal static bool IsWindows()
        {
            var p = Environment.OSVersion.Platform;
            // Only the two Windows platform IDs count; any other PlatformID gives false.
            return p == PlatformID.Win32Windows || p == PlatformID.Win32NT;
        }
    }

    public sealed class WebRequestDependencies
    {
        /// <summary>
        /// Assembly-qualified names in "Type, Assembly" form, naming only the three built-in
        /// request creators.
        /// </summary>
        public static readonly string[] UnityProfile =
        {
            "System.Net.HttpRequestCreator, System",
            "System.Net.FileWebRequestCreator, System",
            "System.Net.FtpRequestCreator, System",
        };

        /// <summary>
        /// Repeats the three creators and adds the URI, configuration and component-model converter
        /// types. All are from System except the last, which is from System.Configuration.
        /// </summary>
        public static readonly string[] Net20Profile =
        {
            "System.Net.HttpRequestCreator, System",
            "System.Net.FileWebRequestCreator, System",
            "System.Net.FtpRequestCreator, System",
            "System.UriTypeConverter, System",
            "System.Net.Configuration.DefaultProxySection, System",
            "System.Net.Configuration.BypassElementCollection, System",
            "System.Net.Configuration.ProxyElement, System",
            "System.Net.Configuration.ModuleElement, System",
            "System.Net.Configuration.NetSectionGroup, System",
            "System.Net.Configuration.SettingsSection, System",
            "System.Net.Configuration.Ipv6Element, System",
            "System.Net.Configuration.NetConfigurationHandler, System",
            "System.Net.Configuration.WebRequestModuleHandler, System",
            "System.Net.Configuration.WebRequestModulesSection, System",
            "System.Net.Configuration.WebRequestModuleElementCollection, System",
            "System.Net.Configuration.WebRequestModuleElement, System",
            "System.Net.Configuration.HttpWebRequestElement, System",
            "System.Net.Configuration.PerformanceCountersElement, System",
            "System.Net.Configuration.ServicePointManagerElement, System",
            "System.Net.Configuration.SocketElement, System",
            "System.Net.Configuration.WebProxyScriptElement, System",
            "System.Net.Configuration.ConnectionManagementSection, System",
            "System.Net.Configuration.ConnectionManagementElementCollection, System",
            "System.ComponentModel.CollectionConverter, System",
            "System.ComponentModel.StringConverter, System",
            "System.ComponentModel.BooleanConverter, System",
            "System.ComponentModel.Int32Converter, System",
            "System.ComponentModel.TimeSpanConverter, System",
            "System.ComponentModel.EnumConverter, System",
            "System.Configuration.ExeConfigurationHost, System.Configuration",
        };
    }
}
