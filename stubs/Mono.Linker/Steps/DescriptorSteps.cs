// Stand-in for Mono.Linker's descriptor steps: an XML descriptor (<linker>) and an API
// description (what mono-api-info prints) name what to keep, which these steps mark.
using System;
using System.Linq;
using System.Xml.XPath;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public class ResolveFromXmlStep : IStep
    {
        readonly XPathDocument _document;

        public ResolveFromXmlStep(XPathDocument document)
        {
            _document = document;
        }

        public void Process(LinkContext context)
        {
            var annotations = context.Annotations;
            foreach (XPathNavigator assemblyNode in _document.CreateNavigator().Select("/linker/assembly"))
            {
                var assembly = context.ResolveByName(assemblyNode.GetAttribute("fullname", ""));
                if (assemblyNode.GetAttribute("preserve", "") == "all")
                {
                    foreach (var type in assembly.MainModule.Types)
                        Preserve(annotations, type, TypePreserve.All);
                    continue;
                }
                foreach (XPathNavigator typeNode in assemblyNode.Select("type"))
                {
                    // A type fullname with a '*' pattern finds no type here and is skipped, while
                    // Mono.Linker's ResolveFromXmlStep matches it against every type name.
                    var type = assembly.MainModule.GetType(typeNode.GetAttribute("fullname", ""));
                    if (type == null)
                        continue;
                    var preserve = typeNode.GetAttribute("preserve", "");
                    var children = typeNode.SelectChildren(XPathNodeType.Element).Count > 0;
                    if (preserve != "")
                        Preserve(annotations, type, (TypePreserve)Enum.Parse(typeof(TypePreserve), preserve, true));
                    else if (!children)
                        Preserve(annotations, type, TypePreserve.All);
                    annotations.Mark(type);
                    foreach (XPathNavigator member in typeNode.Select("method"))
                        MarkAll(annotations, type.Methods.Where(m => Matches(member, m.Name, MethodSignature(m))));
                    foreach (XPathNavigator member in typeNode.Select("field"))
                        MarkAll(annotations, type.Fields.Where(f => Matches(member, f.Name, f.FieldType.FullName + " " + f.Name)));
                }
                foreach (XPathNavigator namespaceNode in assemblyNode.Select("namespace"))
                {
                    var name = namespaceNode.GetAttribute("fullname", "");
                    foreach (var type in assembly.MainModule.Types.Where(t => t.Namespace == name))
                        Preserve(annotations, type, TypePreserve.All);
                }
            }
        }

        static bool Matches(XPathNavigator node, string name, string signature)
        {
            var wanted = node.GetAttribute("signature", "");
            return wanted != "" ? wanted == signature : node.GetAttribute("name", "") == name;
        }

        static string MethodSignature(MethodDefinition method)
        {
            return $"{method.ReturnType.FullName} {method.Name}({string.Join(",", method.Parameters.Select(p => p.ParameterType.FullName))})";
        }

        static void Preserve(AnnotationStore annotations, TypeDefinition type, TypePreserve preserve)
        {
            annotations.Mark(type);
            annotations.SetPreserve(type, preserve);
        }

        internal static void MarkAll(AnnotationStore annotations, System.Collections.Generic.IEnumerable<IMetadataTokenProvider> members)
        {
            foreach (var member in members)
                annotations.Mark(member);
        }
    }

    public class ResolveFromXApiStep : IStep
    {
        readonly XPathDocument _document;

        public ResolveFromXApiStep(XPathDocument document)
        {
            _document = document;
        }

        public void Process(LinkContext context)
        {
            foreach (XPathNavigator assemblyNode in _document.CreateNavigator().Select("/assemblies/assembly"))
            {
                var module = context.ResolveByName(assemblyNode.GetAttribute("name", "")).MainModule;
                foreach (XPathNavigator namespaceNode in assemblyNode.Select("namespaces/namespace"))
                {
                    var ns = namespaceNode.GetAttribute("name", "");
                    foreach (XPathNavigator classNode in namespaceNode.Select("classes/class"))
                        MarkClass(context.Annotations, classNode, module.GetType(ns, classNode.GetAttribute("name", "")));
                }
            }
        }

        static void MarkClass(AnnotationStore annotations, XPathNavigator classNode, TypeDefinition type)
        {
            if (type == null)
                return;
            annotations.Mark(type);
            var fields = Names(classNode, "fields/field");
            ResolveFromXmlStep.MarkAll(annotations, type.Fields.Where(f => fields.Contains(f.Name)));
            var methods = Names(classNode, "constructors/constructor|methods/method").Select(n => n.Substring(0, n.IndexOf('(')).Split(' ').Last());
            ResolveFromXmlStep.MarkAll(annotations, type.Methods.Where(m => methods.Contains(m.Name)));
            var properties = Names(classNode, "properties/property");
            ResolveFromXmlStep.MarkAll(annotations, type.Properties.Where(p => properties.Contains(p.Name))
                .SelectMany(p => new[] { p.GetMethod, p.SetMethod }).Where(m => m != null));
            var events = Names(classNode, "events/event");
            ResolveFromXmlStep.MarkAll(annotations, type.Events.Where(e => events.Contains(e.Name))
                .SelectMany(e => new[] { e.AddMethod, e.RemoveMethod }).Where(m => m != null));
            foreach (XPathNavigator nested in classNode.Select("classes/class"))
                MarkClass(annotations, nested, type.NestedTypes.FirstOrDefault(t => t.Name == nested.GetAttribute("name", "")));
        }

        static string[] Names(XPathNavigator node, string path)
        {
            return node.Select(path).Cast<XPathNavigator>().Select(n => n.GetAttribute("name", "")).ToArray();
        }
    }
}
