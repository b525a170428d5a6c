/*
 * Builds the error text for a type that failed to resolve, prints it to the console and uses it as
 * the exception message.
 */
using System;
using System.IO;
using Mono.Cecil;

namespace AlreTro
{
    internal class StrippingResolutionException : Exception
    {
        public StrippingResolutionException(TypeReference type, string apiLevel) : base(FormatMessage(type, apiLevel))
        {}

        private static string FormatMessage(TypeReference type, string apiLevel)
        {
            StringWriter message = new StringWriter();
            message.Write("ERROR: Failed to resolve type {0} in assembly {1}", type, type.Module.Assembly.FullName);

            // An apiLevel unknown to ApiCompatibilityLevelNames throws here, before any message
            // exists.
            var apiLevelNames = ApiCompatibilityLevelNames.GetApiLevelNames(apiLevel);
            // The hint is added only for subset levels. Appending "." lets both "System" and
            // "System.X" match, but not "SystemX".
            if (apiLevelNames.ApiFullLevelName != null && (type.Namespace + ".").StartsWith("System."))
                message.Write(". You are using api compatability level '{0}' and the assembly was likely built with the full profile. Try switching to compatibility level '{1}'.",
                    apiLevelNames.ApiLevelName, apiLevelNames.ApiFullLevelName);
            var messageString = message.ToString();

            Console.WriteLine(messageString);
            return messageString;
        }
    }
}
