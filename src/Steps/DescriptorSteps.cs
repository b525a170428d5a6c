/*
 * Applies XML descriptors. UnityResolveFromXmlStep reads a whole descriptor into an XPathDocument
 * before its base step is built. The other two steps run per assembly and queue one such step
 * right after themselves. One queues the file named after the assembly in DescriptorDirectory, and
 * the other queues each embedded .xml resource.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using Mono.Cecil;
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
    /// <summary>An XML descriptor read with DTDs ignored and no XmlResolver, as UnityDriver reads -i files.</summary>
    public class UnityResolveFromXmlStep : ResolveFromXmlStep
    {
        /// <summary>
        /// The settings are shared by both constructors, so a path and a stream are read the same
        /// way.
        /// </summary>
        static readonly XmlReaderSettings Settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };

        public UnityResolveFromXmlStep(string path) : base(Read(XmlReader.Create(path, Settings)))
        {
        }

        public UnityResolveFromXmlStep(Stream stream) : base(Read(XmlReader.Create(stream, Settings)))
        {
        }

        /// <summary>
        /// The whole document is loaded and the reader disposed inside the constructor, so the
        /// source can be closed as soon as the step exists.
        /// </summary>
        static XPathDocument Read(XmlReader reader)
        {
            using (reader)
                return new XPathDocument(reader);
        }
    }

    /// <summary>Applies DescriptorDirectory/&lt;assembly name&gt;.xml to each assembly that has one.</summary>
    public class BlacklistImplicitlyFromFilesStep : BaseUnityStep
    {
        protected override void ProcessAssembly(AssemblyDefinition assembly)
        {
            // With no DescriptorDirectory set, no file descriptors are applied at all.
            if (Context.DescriptorDirectory == null)
                return;
            var file = Path.Combine(Context.DescriptorDirectory, assembly.Name.Name + ".xml");
            if (File.Exists(file))
                Context.Pipeline.AddStepAfter(GetType(), new UnityResolveFromXmlStep(file));
        }
    }

    /// <summary>Applies each embedded resource whose name ends in ".xml" as a descriptor.</summary>
    public class UnityBlacklistStep : BaseUnityStep
    {
        protected override void ProcessAssembly(AssemblyDefinition assembly)
        {
            // The suffix test ignores case, so "Foo.XML" counts as well as "Foo.xml".
            var descriptors = assembly.MainModule.Resources.OfType<EmbeddedResource>()
                .Where(r => r.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
            foreach (var resource in descriptors)
            {
                // Disposing the stream right after building the step is fine because its
                // constructor has already read it in full.
                using (var stream = resource.GetResourceStream())
                    Context.Pipeline.AddStepAfter(GetType(), new UnityResolveFromXmlStep(stream));
            }
        }
    }
}
