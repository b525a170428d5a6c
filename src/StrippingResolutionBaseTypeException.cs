using System;
using System.IO;
using Mono.Cecil;

namespace AlreTro
{
    public class StrippingResolutionBaseTypeException : Exception
    {
        public StrippingResolutionBaseTypeException(TypeReference baseType, TypeReference type, string apiLevel)
            : base(FormatMessage(baseType, type, apiLevel))
        {}

        private static string FormatMessage(TypeReference baseType, TypeReference type, string apiLevel)
        {
            StringWriter message = new StringWriter();
            // The assembly is named by its simple name plus ".dll", for example "Foo.dll", not by
            // full name.
            message.Write("ERROR: Failed to resolve base type {0} for type {1} in assembly {2}.dll", baseType, type, type.Module.Assembly.Name.Name);

            var apiLevelNames = ApiCompatibilityLevelNames.GetApiLevelNames(apiLevel);
            // The hint is added only for subset levels and when the base type's namespace is
            // "System" or starts with "System.". The derived type's namespace does not matter.
            if (apiLevelNames.ApiFullLevelName != null && (baseType.Namespace + ".").StartsWith("System."))
                message.Write(". You are using api compatability level '{0}' and the assembly was likely built with the full profile. Try switching to compatibility level '{1}'.",
                    apiLevelNames.ApiLevelName, apiLevelNames.ApiFullLevelName);
            var messageString = message.ToString();

            // The message is printed here as well as carried by the exception.
            Console.WriteLine(messageString);
            return messageString;
        }
    }
}
