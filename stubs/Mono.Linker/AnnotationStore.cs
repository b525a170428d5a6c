// Stand-in for Mono.Linker's AnnotationStore: what the steps record about the metadata (marks,
// processing, preserve rules, actions, overrides, symbol readers) and the dependency dump.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Mono.Linker
{
    public class AnnotationStore
    {
        readonly HashSet<object> _marked = new HashSet<object>();
        readonly HashSet<object> _processed = new HashSet<object>();
        readonly Dictionary<TypeDefinition, TypePreserve> _preserved = new Dictionary<TypeDefinition, TypePreserve>();
        readonly Dictionary<AssemblyDefinition, AssemblyAction> _assemblyActions = new Dictionary<AssemblyDefinition, AssemblyAction>();
        readonly List<AssemblyDefinition> _assemblies = new List<AssemblyDefinition>();
        readonly Dictionary<MethodDefinition, MethodAction> _methodActions = new Dictionary<MethodDefinition, MethodAction>();
        readonly Dictionary<MethodDefinition, List<MethodDefinition>> _overrides = new Dictionary<MethodDefinition, List<MethodDefinition>>();
        readonly Dictionary<MethodDefinition, List<MethodDefinition>> _baseMethods = new Dictionary<MethodDefinition, List<MethodDefinition>>();
        readonly Dictionary<AssemblyDefinition, ISymbolReader> _symbolReaders = new Dictionary<AssemblyDefinition, ISymbolReader>();
        readonly Stack<object> _dependencyStack = new Stack<object>();
        XmlWriter _dependencyWriter;

        /// <summary>A reference that is not a definition marks what it resolves to; null is ignored.</summary>
        public void Mark(IMetadataTokenProvider provider)
        {
            // Mono.Linker's store keeps the given object as it is, whereas this stub resolves
            // references first and ignores a null.
            provider = Definition(provider);
            if (provider == null)
                return;
            _marked.Add(provider);
            if (_dependencyWriter != null)
            {
                _dependencyWriter.WriteStartElement("edge");
                _dependencyWriter.WriteAttributeString("b", _dependencyStack.Count > 0 ? _dependencyStack.Peek().ToString() : "");
                _dependencyWriter.WriteAttributeString("e", provider.ToString());
                _dependencyWriter.WriteEndElement();
            }
        }

        public bool IsMarked(IMetadataTokenProvider provider) => _marked.Contains(Definition(provider) ?? provider);

        static IMetadataTokenProvider Definition(IMetadataTokenProvider provider)
        {
            switch (provider)
            {
                case TypeReference type when !(type is TypeDefinition):
                    return type.Resolve();
                case MethodReference method when !(method is MethodDefinition):
                    return method.Resolve();
                case FieldReference field when !(field is FieldDefinition):
                    return field.Resolve();
                default:
                    return provider;
            }
        }

        public void SetProcessed(IMetadataTokenProvider provider) => _processed.Add(provider);

        public bool IsProcessed(IMetadataTokenProvider provider) => _processed.Contains(provider);

        public void SetPreserve(TypeDefinition type, TypePreserve preserve) => _preserved[type] = preserve;

        public bool IsPreserved(TypeDefinition type) => _preserved.ContainsKey(type);

        public TypePreserve GetPreserve(TypeDefinition type) => _preserved.TryGetValue(type, out var preserve) ? preserve : TypePreserve.Nothing;

        public void SetAction(AssemblyDefinition assembly, AssemblyAction action)
        {
            if (!_assemblyActions.ContainsKey(assembly))
                _assemblies.Add(assembly);
            _assemblyActions[assembly] = action;
        }

        public AssemblyAction GetAction(AssemblyDefinition assembly) => _assemblyActions.TryGetValue(assembly, out var action) ? action : AssemblyAction.Skip;

        public bool HasAction(AssemblyDefinition assembly) => _assemblyActions.ContainsKey(assembly);

        public void SetAction(MethodDefinition method, MethodAction action) => _methodActions[method] = action;

        public MethodAction GetAction(MethodDefinition method) => _methodActions.TryGetValue(method, out var action) ? action : MethodAction.Nothing;

        /// <summary>The assemblies that have an action, in the order that they got one.</summary>
        public ICollection<AssemblyDefinition> GetAssemblies() => _assemblies.ToArray();

        public void AddSymbolReader(AssemblyDefinition assembly, ISymbolReader symbolReader) => _symbolReaders[assembly] = symbolReader;

        /// <summary>Records that method overrides or implements baseMethod (TypeMapStep fills this).</summary>
        public void AddOverride(MethodDefinition baseMethod, MethodDefinition method)
        {
            Add(_overrides, baseMethod, method);
            Add(_baseMethods, method, baseMethod);
        }

        static void Add(Dictionary<MethodDefinition, List<MethodDefinition>> map, MethodDefinition key, MethodDefinition value)
        {
            if (!map.TryGetValue(key, out var list))
                map[key] = list = new List<MethodDefinition>();
            if (!list.Contains(value))
                list.Add(value);
        }

        public IEnumerable<MethodDefinition> GetOverrides(MethodDefinition method) => _overrides.TryGetValue(method, out var list) ? list : new List<MethodDefinition>();

        public IEnumerable<MethodDefinition> GetBaseMethods(MethodDefinition method) => _baseMethods.TryGetValue(method, out var list) ? list : new List<MethodDefinition>();

        public void Push(object dependency) => _dependencyStack.Push(dependency);

        public object Pop() => _dependencyStack.Pop();

        /// <summary>From now on each mark is written as an edge into a gzip-compressed XML file at path.</summary>
        public void PrepareDependenciesDump(string path)
        {
            var stream = new GZipStream(File.Create(path), CompressionMode.Compress);
            _dependencyWriter = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true, CloseOutput = true });
            _dependencyWriter.WriteStartDocument();
            _dependencyWriter.WriteStartElement("dependencies");
        }

        public void SaveDependencies()
        {
            if (_dependencyWriter == null)
                return;
            _dependencyWriter.WriteEndElement();
            _dependencyWriter.WriteEndDocument();
            _dependencyWriter.Close();
            _dependencyWriter = null;
        }

        internal void DisposeSymbolReaders()
        {
            foreach (var reader in _symbolReaders.Values)
                reader.Dispose();
        }
    }
}
