/*
 * Holds the command-line options as static fields that OptionsParser fills in by reflection over
 * this assembly. InitAndSetup must run before any field is read, because it resets every field,
 * handles help and unknown arguments, and rejects the retired single-letter flags. Callers then
 * read the fields directly, and use NameFor or FormatArgument to quote an option the way a user
 * would type it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Linker;
using Unity.Options;

namespace AlreTro
{
    [ProgramOptions]
    public static class LinkerOptions
    {
        // Help string = message to display
        [HelpDetails ("Add a directory where the linker will look for assemblies"), OptionAlias ("d")]
        public static string[] SearchDirectory;

        [HelpDetails ("Add a directory where the linker will look for descriptor files"), OptionAlias ("f")]
        public static string DescriptorDirectory;

        [HelpDetails ("Specify the output directory, default to `output'"), OptionAlias ("o")]
        public static string Out;

        /// <summary>
        /// SetToDefaults resets this to Skip, and the driver copies it to the context whether or
        /// not it was given.
        /// </summary>
        [HelpDetails ("Action on the core assemblies, skip, copy or link, default to skip"), OptionAlias ("c")]
        public static AssemblyAction CoreAction;

        /// <summary>
        /// The driver reads this in pairs: an action name, parsed case-insensitively, followed by
        /// the assembly name it applies to.
        /// </summary>
        [HelpDetails ("Action per assembly"), OptionAlias ("p")]
        public static string[] AdditionalAction;

        [HelpDetails ("Add a new step to the pipeline."), OptionAlias ("s")]
        public static string[] CustomStep;

        [HelpDetails ("Link from an XML descriptor"), OptionAlias ("x")]
        public static string[] IncludeLinkXml;

        [HelpDetails ("Link from a list of assemblies"), OptionAlias ("a")]
        public static string[] IncludeAssembly;

        [HelpDetails ("Link from an mono-api-info descriptor"), OptionAlias ("i")]
        public static string[] IncludeXApi;

        [HelpDetails ("List of i18n assemblies to copy to the output directory.  Separated with a comma: none,all,cjk,mideast,other,rare,west.  Default is all"), OptionAlias ("l")]
        public static string I18n;

        [HideFromHelp, OptionAlias ("m")]
        public static string[] Parameter;

        [HelpDetails ("Enables generation of debug symbols for each linked module")]
        public static bool LinkSymbols;

        [HelpDetails ("Disables generation of a new unique guid for each linked module")]
        public static bool DisableRegenGuid;

        [HelpDetails ("Disables keeping facade assemblies")]
        public static bool DisableKeepFacades;

        [HelpDetails ("Disable processing of link xml files embedded in the assemblies being processed")]
        public static bool DisableEmbeddedLinkXml;

        [HelpDetails ("Print the version number"), OptionAlias ("v")]
        public static bool Version;

        [HelpDetails ("The .NET API version of the assemblies")]
        public static string Api;

        /// <summary>
        /// G, B and T exist only so the old -g, -b and -t flags still parse; any non-empty value
        /// makes InitAndSetup throw with a pointer to the replacement option.
        /// </summary>
        [HideFromHelp]
        public static string G;
        [HideFromHelp]
        public static string B;
        [HideFromHelp]
        public static string T;

        [HelpDetails ("Enables generation of a preservation report.")]
        public static bool EnableReport;

        /// <summary>
        /// The fields are static, so without this reset, values from an earlier parse would survive
        /// into the next one.
        /// </summary>
        private static void SetToDefaults ()
        {
            SearchDirectory = null;
            DescriptorDirectory = null;
            Out = null;
            CoreAction = AssemblyAction.Skip;
            AdditionalAction = null;
            CustomStep = null;
            IncludeLinkXml = null;
            IncludeAssembly = null;
            IncludeXApi = null;
            I18n = null;
            Parameter = null;
            LinkSymbols = false;
            DisableRegenGuid = false;
            DisableKeepFacades = false;
            DisableEmbeddedLinkXml = false;
            Version = false;
            Api = null;
            EnableReport = false;

            G = null;
            B = null;
            T = null;
        }

        /// <summary>
        /// Returns false after printing help (when it is asked for or there are no arguments) or
        /// after listing unknown arguments, and true only when every argument was recognised.
        /// Legacy flags throw ArgumentException instead of returning false.
        /// </summary>
        public static bool InitAndSetup (string[] args)
        {
            SetToDefaults ();

            if (OptionsParser.HelpRequested (args) || args.Length == 0) {
                OptionsParser.DisplayHelp (typeof (LinkerOptions).Assembly, false);
                return false;
            }

            // Prepare assigns the recognised options to the fields and yields the arguments it
            // could not match.
            var unknownArgs = OptionsParser.Prepare (args, typeof (LinkerOptions).Assembly, false).ToList ();
            if (unknownArgs.Count > 0) {
                Console.WriteLine ("Unknown arguments : ");
                foreach (var arg in unknownArgs) {
                    Console.WriteLine ($"\t {arg}");
                }
                return false;
            }

            BlockLegacyOptionsIfUsed ();

            return true;
        }

        /// <summary>
        /// Asks the parser for the command-line spelling of a field, so messages name an option the
        /// same way the parser accepts it.
        /// </summary>
        public static string NameFor (string fieldName)
        {
            return OptionsParser.OptionNameFor (typeof (LinkerOptions), fieldName);
        }

        /// <summary>
        /// Joins the option's command-line name and the value with "=", as in
        /// "&lt;option&gt;=value".
        /// </summary>
        public static string FormatArgument (string fieldName, object value)
        {
            return $"{NameFor (fieldName)}={value}";
        }

        /// <summary>
        /// Runs after Prepare, so the hidden fields already hold whatever the user passed.
        /// </summary>
        private static void BlockLegacyOptionsIfUsed ()
        {
            if (!String.IsNullOrEmpty (G))
                throw new ArgumentException ($"The -g <bool> argument has changed.  Please use {NameFor ("DisableRegenGuid")} to disable to the guid regeneration step");
            if (!String.IsNullOrEmpty (B))
                throw new ArgumentException ($"The -b <bool> argument has changed.  Please use {NameFor ("LinkSymbols")} to enable symbol linking");
            if (!String.IsNullOrEmpty (T))
                throw new ArgumentException ($"The -t <bool> argument has changed.  Please use {NameFor ("DisableKeepFacades")} to disable keeping facade assemblies");
        }
    }
}
