/*
 * Maps types between the Windows Runtime and the CLR. The constructor turns the fixed table into
 * one lookup per direction, keyed by full name. Each projection looks up the given type's full
 * name and loads the counterpart's assembly through the resolver the first time. It then caches
 * the result, including a failed lookup. The type itself is answered when the name has no entry or
 * the counterpart cannot be found.
 */
using System.Collections.Generic;
using Mono.Cecil;

namespace AlreTro
{
    /// <summary>
    /// The standard pairs of Windows Runtime types and the CLR types that they are projected to.
    /// Each answers the type itself where it has no counterpart or the counterpart's assembly is missing.
    /// </summary>
    public class WindowsRuntimeProjections
    {
        // Windows Runtime type, CLR type, the CLR type's assembly.
        static readonly string[,] Pairs =
        {
            { "Windows.Foundation.Collections.IIterable`1", "System.Collections.Generic.IEnumerable`1", "mscorlib" },
            { "Windows.Foundation.Collections.IIterator`1", "System.Collections.Generic.IEnumerator`1", "mscorlib" },
            { "Windows.Foundation.Collections.IVector`1", "System.Collections.Generic.IList`1", "mscorlib" },
            { "Windows.Foundation.Collections.IVectorView`1", "System.Collections.Generic.IReadOnlyList`1", "mscorlib" },
            { "Windows.Foundation.Collections.IMap`2", "System.Collections.Generic.IDictionary`2", "mscorlib" },
            { "Windows.Foundation.Collections.IMapView`2", "System.Collections.Generic.IReadOnlyDictionary`2", "mscorlib" },
            { "Windows.Foundation.Collections.IKeyValuePair`2", "System.Collections.Generic.KeyValuePair`2", "mscorlib" },
            { "Windows.Foundation.IClosable", "System.IDisposable", "mscorlib" },
            { "Windows.Foundation.Uri", "System.Uri", "System" },
            { "Windows.Foundation.DateTime", "System.DateTimeOffset", "mscorlib" },
            { "Windows.Foundation.TimeSpan", "System.TimeSpan", "mscorlib" },
            { "Windows.Foundation.EventHandler`1", "System.EventHandler`1", "mscorlib" },
            { "Windows.Foundation.IReference`1", "System.Nullable`1", "mscorlib" },
            { "Windows.Foundation.HResult", "System.Exception", "mscorlib" },
            { "Windows.UI.Xaml.Interop.IBindableIterable", "System.Collections.IEnumerable", "mscorlib" },
            { "Windows.UI.Xaml.Interop.IBindableVector", "System.Collections.IList", "mscorlib" },
            { "Windows.UI.Xaml.Interop.INotifyCollectionChanged", "System.Collections.Specialized.INotifyCollectionChanged", "System" },
            { "Windows.UI.Xaml.Data.INotifyPropertyChanged", "System.ComponentModel.INotifyPropertyChanged", "System" },
            { "Windows.UI.Xaml.Input.ICommand", "System.Windows.Input.ICommand", "System" },
        };

        /// <summary>
        /// Every Windows Runtime counterpart is looked for in this one assembly, with
        /// IsWindowsRuntime set on the name.
        /// </summary>
        const string WindowsRuntimeAssembly = "Windows";

        readonly UnityAssemblyResolver _resolver;
        // Full name of one side to the full name and assembly of the other.
        readonly Dictionary<string, KeyValuePair<string, string>> _toClr = new Dictionary<string, KeyValuePair<string, string>>();
        /// <summary>
        /// Maps a CLR full name to its Windows Runtime full name and the Windows assembly, the
        /// reverse of _toClr.
        /// </summary>
        readonly Dictionary<string, KeyValuePair<string, string>> _toWindowsRuntime = new Dictionary<string, KeyValuePair<string, string>>();
        /// <summary>
        /// Keyed by the counterpart's full name for both directions, this cache also stores null,
        /// so a counterpart that was not found is not searched for again.
        /// </summary>
        readonly Dictionary<string, TypeDefinition> _resolved = new Dictionary<string, TypeDefinition>();

        public WindowsRuntimeProjections(UnityAssemblyResolver resolver)
        {
            _resolver = resolver;
            // GetLength(0) is the number of rows, here 19. Each CLR name appears once, and the
            // indexer would overwrite rather than throw on a repeat.
            for (int i = 0; i < Pairs.GetLength(0); i++)
            {
                _toClr[Pairs[i, 0]] = new KeyValuePair<string, string>(Pairs[i, 1], Pairs[i, 2]);
                _toWindowsRuntime[Pairs[i, 1]] = new KeyValuePair<string, string>(Pairs[i, 0], WindowsRuntimeAssembly);
            }
        }

        public TypeReference ProjectToClr(TypeDefinition type)
        {
            return Counterpart(_toClr, type);
        }

        public TypeDefinition ProjectToWindowsRuntime(TypeDefinition type)
        {
            return Counterpart(_toWindowsRuntime, type);
        }

        TypeDefinition Counterpart(Dictionary<string, KeyValuePair<string, string>> map, TypeDefinition type)
        {
            KeyValuePair<string, string> counterpart;
            // Cecil full names keep the backtick arity, so
            // "Windows.Foundation.Collections.IVector`1" finds System.Collections.Generic.IList`1
            // in mscorlib.
            if (!map.TryGetValue(type.FullName, out counterpart))
                return type;

            TypeDefinition resolved;
            // For example, the first IVector`1 projection resolves IList`1 from mscorlib and
            // stores it; later calls reuse it without touching the resolver.
            if (!_resolved.TryGetValue(counterpart.Key, out resolved))
            {
                resolved = Resolve(counterpart.Value, counterpart.Key);
                _resolved.Add(counterpart.Key, resolved);
            }
            // A null from the cache means the assembly or the type was missing, so the caller gets
            // its own type back.
            return resolved ?? type;
        }

        TypeDefinition Resolve(string assemblyName, string typeName)
        {
            var name = new AssemblyNameReference(assemblyName, null) { IsWindowsRuntime = assemblyName == WindowsRuntimeAssembly };
            try
            {
                // GetType gives null when the assembly has no such type, and a resolver failure is
                // caught below; both end as a cached null.
                return _resolver.Resolve(name).MainModule.GetType(typeName);
            }
            catch (AssemblyResolutionException)
            {
                return null;
            }
        }
    }
}
