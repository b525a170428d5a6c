using Mono.Linker.Steps;

namespace AlreTro.Steps
{
    /// <summary>The pipeline's sweep: removes what UnityMarkStep left unmarked.</summary>
    public class UnitySweepStep : SweepStep
    {
    }
}
