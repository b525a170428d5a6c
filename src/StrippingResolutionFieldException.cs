using System;
using System.IO;
using Mono.Cecil;

namespace AlreTro
{
    public class StrippingResolutionFieldException : Exception
    {
        /// <summary>The type is the one whose field could not be resolved, where the caller knows it.</summary>
        public StrippingResolutionFieldException(string message, TypeReference type, TypeReference fieldType, string apiLevel)
            : base(FormatMessage(message, type, fieldType, apiLevel))
        {}

        private static string FormatMessage(string reason, TypeReference type, TypeReference fieldType, string apiLevel)
        {
            StringWriter message = new StringWriter();
            message.Write("ERROR: {0}: failed to resolve field type {1} in assembly {2}", reason, fieldType, fieldType.Module.Assembly.FullName);
            if (type != null)
                message.Write(" for type {0}", type);

            var apiLevelNames = ApiCompatibilityLevelNames.GetApiLevelNames(apiLevel);
            if (apiLevelNames.ApiFullLevelName != null && (fieldType.Namespace + ".").StartsWith("System."))
                message.Write(". You are using api compatability level '{0}' and the assembly was likely built with the full profile. Try switching to compatibility level '{1}'.",
                    apiLevelNames.ApiLevelName, apiLevelNames.ApiFullLevelName);
            var messageString = message.ToString();

            // The message is printed here as well as carried by the exception.
            Console.WriteLine(messageString);
            return messageString;
        }
    }
}
