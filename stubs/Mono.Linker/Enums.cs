// Stand-in for the Mono.Linker enums: what is done with an assembly or a method, what a kept
// type keeps of its members, and which i18n assemblies are copied.
using System;

namespace Mono.Linker
{
    public enum AssemblyAction
    {
        Skip,
        Copy,
        Link,
        /// <summary>Set by the sweep on a Link assembly that nothing kept: it is not written.</summary>
        Delete
    }

    public enum MethodAction
    {
        Nothing,
        ForceParse
    }

    public enum TypePreserve
    {
        Nothing,
        All,
        Fields,
        Methods
    }

    [Flags]
    public enum I18nAssemblies
    {
        None = 0,
        CJK = 1,
        MidEast = 2,
        Other = 4,
        Rare = 8,
        West = 16,
        All = CJK | MidEast | Other | Rare | West
    }
}
