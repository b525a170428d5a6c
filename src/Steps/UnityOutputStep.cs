using Mono.Cecil;
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
    /// <summary>
    /// Writes symbols in the format that was read for each assembly, and finishes the dependency
    /// dump that ReportGenerationStep reads next.
    /// </summary>
    public class UnityOutputStep : OutputStep
    {
        protected override WriterParameters GetWriterParameters(AssemblyDefinition assembly)
        {
            var parameters = base.GetWriterParameters(assembly);
            SymbolType symbolType;
            if (parameters.WriteSymbols && ((UnityAnnotationStore)Annotations).GetSymbolType(assembly, out symbolType))
            {
                if (symbolType == SymbolType.Pdb)
                    parameters.SymbolWriterProvider = new Mono.Cecil.Pdb.PdbWriterProvider();
                else
                    parameters.SymbolWriterProvider = new Mono.Cecil.Mdb.MdbWriterProvider();
            }
            return parameters;
        }

        protected override void EndProcess()
        {
            Annotations.SaveDependencies();
        }
    }
}
