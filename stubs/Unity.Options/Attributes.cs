// Stand-in for the Unity.Options attributes: they mark a class whose public static fields are
// command-line options, and give each option its help text, alias or hidden state.
using System;

namespace Unity.Options
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ProgramOptionsAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HelpDetailsAttribute : Attribute
    {
        public readonly string Summary;

        public HelpDetailsAttribute(string summary)
        {
            Summary = summary;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class OptionAliasAttribute : Attribute
    {
        public readonly string Alias;

        public OptionAliasAttribute(string alias)
        {
            Alias = alias;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideFromHelpAttribute : Attribute
    {
    }
}
