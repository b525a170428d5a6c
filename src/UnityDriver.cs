/*
 * Drives a linking run. The constructor parses the command line into LinkerOptions and ends the
 * process with code 1 if parsing fails. RunDriver then builds the standard step pipeline and a
 * context with defaults, applies the options to both, and processes the pipeline. An exception
 * escaping the run is printed and becomes exit code 1, and success returns 0; the version option
 * and a missing resolver end the process from inside argument handling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Mono.Linker;
using Mono.Linker.Steps;
using NiceIO;
using Unity.IL2CPP.Common;
using Mono.Cecil;

namespace AlreTro
{
    public class UnityDriver : Driver
    {
        private readonly IEqualityComparer<TypeReference> _typeComparer;
        private readonly IEqualityComparer<MethodReference> _methodComparer;

        public UnityDriver(string[] args) : this(args, new TypeReferenceEqualityComparer (), new MethodReferenceComparer ())
        {
        }

        public UnityDriver(string[] args, IEqualityComparer<TypeReference> typeComparer, IEqualityComparer<MethodReference> methodComparer) : base(args)
        {
            // When InitAndSetup returns false, it has already printed help or the unknown
            // arguments.
            if (!LinkerOptions.InitAndSetup (args)) {
                Environment.Exit (1);
            }

            _typeComparer = typeComparer;
            _methodComparer = methodComparer;
        }

        public int RunDriver()
        {
            try
            {
                RunDriverWithoutErrorHandling();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Fatal error in {LinkerName}");
                Console.WriteLine(ex);

                // The exception's ToString output, stack trace included, is printed above.
                return 1;
            }

            return 0;
        }

        public void RunDriverWithoutErrorHandling()
        {
            Run ();
        }

        private void Run ()
        {
            var pipeline = GetStandardPipeline ();

            // The context is disposed when processing ends or throws.
            using (var context = GetDefaultContext (pipeline)) {
                var custom_steps = new System.Collections.ArrayList ();
                // Arguments are applied first because they can add or remove pipeline steps.
                // Custom steps go in next, and then the i18n loader is placed after
                // LoadReferencesStep with the selection that ParseArguments returned.
                ParseArguments (pipeline, context, custom_steps, out var assemblies);
                foreach (string custom_step in custom_steps) AddCustomStep (pipeline, custom_step);
                pipeline.AddStepAfter (typeof (LoadReferencesStep), new LoadI18nAssemblies (assemblies));
                pipeline.Process (context);
            }
        }

        private void ParseArguments (Pipeline p,
            UnityLinkContext context,
            System.Collections.ArrayList custom_steps,
            out I18nAssemblies assemblies)
        {
            // Defaults to all i18n assemblies unless the I18n option overrides it.
            assemblies = I18nAssemblies.All;
            bool resolver = false;

            if (LinkerOptions.Version)
                Version ();

            if (LinkerOptions.SearchDirectory != null) {
                // Relative paths become absolute against the current directory.
                foreach (var dir in LinkerOptions.SearchDirectory)
                    context.Resolver.AddSearchDirectory (dir.ToNPath ().MakeAbsolute ().ToString ());
            }

            if (!String.IsNullOrEmpty (LinkerOptions.DescriptorDirectory)) {
                context.DescriptorDirectory = LinkerOptions.DescriptorDirectory.ToNPath ().MakeAbsolute ().ToString ();
            }

            if (!String.IsNullOrEmpty (LinkerOptions.Out))
                context.OutputDirectory = LinkerOptions.Out.ToNPath ().MakeAbsolute ().ToString ();

            // This always overwrites the context default; LinkerOptions also defaults it to Skip.
            context.CoreAction = LinkerOptions.CoreAction;
            if (LinkerOptions.AdditionalAction != null) {
                // Example: "copy Foo link Bar" sets Foo to Copy and Bar to Link.
                for (int i = 0; i < LinkerOptions.AdditionalAction.Length; i+=2) {
                    var action = (AssemblyAction) Enum.Parse (typeof (AssemblyAction), LinkerOptions.AdditionalAction[i], true);
                    context.Actions[LinkerOptions.AdditionalAction[i+1]] = action;
                }
            }

            if (LinkerOptions.CustomStep != null) {
                foreach (var argument in LinkerOptions.CustomStep)
                    custom_steps.Add (argument);
            }

            if (LinkerOptions.IncludeLinkXml != null) {
                foreach (var argument in LinkerOptions.IncludeLinkXml)
                    AddResolutionStep (p, new AlreTro.Steps.UnityResolveFromXmlStep(argument));
                // resolver records that at least one root source was given; without one, Usage
                // ends the process below.
                resolver = true;
            }

            if (LinkerOptions.IncludeAssembly != null) {
                foreach (var argument in LinkerOptions.IncludeAssembly)
                    AddResolutionStep (p, new ResolveFromAssemblyStep (argument, ResolveFromAssemblyStep.RootVisibility.Any));
                resolver = true;
            }

            if (LinkerOptions.IncludeXApi != null) {
                // DTD content is ignored and no external resources are fetched while the API
                // descriptors are read.
                var xmlSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                foreach (var argument in LinkerOptions.IncludeXApi)
                    using (var reader = XmlReader.Create (argument, xmlSettings))
                        AddResolutionStep (p, new ResolveFromXApiStep (new System.Xml.XPath.XPathDocument (reader)));
                resolver = true;
            }

            if (!String.IsNullOrEmpty (LinkerOptions.I18n))
                assemblies = ParseI18n (LinkerOptions.I18n);

            if (LinkerOptions.Parameter != null) {
                throw new NotImplementedException ($"Support for {LinkerOptions.NameFor("Parameter")} is not implemented yet");
            }

            context.LinkSymbols = LinkerOptions.LinkSymbols;
            context.KeepTypeForwarderOnlyAssemblies = !LinkerOptions.DisableKeepFacades;

            if (LinkerOptions.DisableRegenGuid)
                p.RemoveStep (typeof (RegenerateGuidStep));

            // Removing UnityBlacklistStep is how processing of embedded link xml is turned off.
            if (LinkerOptions.DisableEmbeddedLinkXml)
                p.RemoveStep (typeof (AlreTro.Steps.UnityBlacklistStep));

            if (!resolver)
                Usage ($"No resolver was created (use {LinkerOptions.NameFor("IncludeLinkXml")}, {LinkerOptions.NameFor("IncludeAssembly")} or {LinkerOptions.NameFor("IncludeXApi")})");

            if (LinkerOptions.EnableReport) {
                // Uses the raw Out value when it is given, otherwise the context's directory,
                // which is "output" by default. Any existing report is deleted first.
                var reportFile = (LinkerOptions.Out ?? context.OutputDirectory).ToNPath ().Combine ("linkreport.xml.gz");
                reportFile.EnsureParentDirectoryExists ();
                reportFile.DeleteIfExists ();
                context.Annotations.PrepareDependenciesDump (reportFile.ToString ());
            }
        }

        /// <summary>
        /// The step order is fixed here. ParseArguments may later remove RegenerateGuidStep or
        /// UnityBlacklistStep, and AddResolutionStep inserts steps ahead of LoadReferencesStep.
        /// </summary>
        private static Pipeline GetStandardPipeline ()
        {
            Pipeline p = new Pipeline ();
            p.AppendStep (new LoadReferencesStep ());                        // Only adds references into the global cache - does *not* step into them

            p.AppendStep (new AlreTro.Steps.BlacklistImplicitlyFromFilesStep ());
            p.AppendStep (new AlreTro.Steps.ResolveFromMonoBehaviours (LinkerOptions.Api));
            p.AppendStep (new AlreTro.Steps.ResolveFromPreserveAttribute());
            p.AppendStep (new AlreTro.Steps.PreserveIntPtrFields ());
            p.AppendStep (new AlreTro.Steps.UnityBlacklistStep ());

            p.AppendStep (new TypeMapStep ());
            p.AppendStep (new AlreTro.Steps.UnityMarkStep (LinkerOptions.Api));        // Scans IL code, finds direct dependencies
            p.AppendStep (new AlreTro.Steps.UnitySweepStep ());
            p.AppendStep (new CleanStep ());

            p.AppendStep (new AlreTro.Steps.StubifyStep ());
            p.AppendStep (new AlreTro.Steps.AddUnresolvedStubsStep ());
            p.AppendStep (new RegenerateGuidStep ());

            p.AppendStep (new AlreTro.Steps.UnityOutputStep ());
            p.AppendStep (new AlreTro.Steps.ReportGenerationStep ());

            return p;
        }

        /// <summary>
        /// Each new step goes directly before LoadReferencesStep and after any step inserted
        /// earlier, so the sources keep their command-line order: x1 then x2 gives x1, x2,
        /// LoadReferencesStep.
        /// </summary>
        private void AddResolutionStep (Pipeline p, IStep resolveStep) {
            // Insert the resolution step when needed otherwise we have an invalid pipeline.
            foreach (var step in p.GetSteps ().OfType<LoadReferencesStep> ()) {
                p.AddStepBefore (step, resolveStep);
            }
        }

        private UnityLinkContext GetDefaultContext (Pipeline pipeline)
        {
            // ParseArguments overwrites some of these defaults: CoreAction always, and
            // OutputDirectory only when Out is given.
            var context = new UnityLinkContext (pipeline, _typeComparer, _methodComparer);

            context.CoreAction = AssemblyAction.Skip;
            context.UserAction = AssemblyAction.Link;
            context.OutputDirectory = "output";

            return context;
        }

        /// <summary>
        /// Prints the linker name, the error and the help text, then ends the process with exit
        /// code 1.
        /// </summary>
        static void Usage (string msg)
        {
            Console.WriteLine (LinkerName);
            if (msg != null)
                Console.WriteLine ("Error: " + msg);

            Unity.Options.OptionsParser.DisplayHelp (typeof(LinkerOptions).Assembly, false);
            Environment.Exit (1);
        }

        /// <summary>
        /// Prints the linker name and the executing assembly's version, then ends the process with
        /// exit code 1.
        /// </summary>
        static void Version ()
        {
            Console.WriteLine ("{0} Version {1}", LinkerName, System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
            Environment.Exit (1);
        }

        private const string LinkerName = "Unity CIL Linker";
    }
}
