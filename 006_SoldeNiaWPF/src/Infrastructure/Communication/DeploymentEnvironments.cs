namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// The release channel a build belongs to; Undetected when it cannot be told.
    /// </summary>
    public enum DeploymentEnvironments
    {
        Undetected,
        Development,
        QA,
        Stage,
        StageSIRIUS,
        Staging,
        UATStore,
        Beta,
        Release,
        In_Field,
        Production,
    }
}
