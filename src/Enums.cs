namespace AlreTro
{
    /// <summary>What StubifyStep does with a method's body: keep it, stub it while nothing uses the method, or always stub it.</summary>
    public enum StubAction
    {
        None,
        IfNotUsed,
        Force
    }

    /// <summary>The format of the symbols read for an assembly, which picks the writer on output.</summary>
    public enum SymbolType
    {
        Pdb,
        Mdb
    }
}
