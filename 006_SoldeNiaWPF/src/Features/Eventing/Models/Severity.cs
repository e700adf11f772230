namespace SoldeNia.WPF.Features.Eventing.Models
{
    /// <summary>
    /// How serious a logged event is; the values match the 0 to 3 severity of inspection events.
    /// </summary>
    public enum Severity
    {
        None = 0,
        Low = 1,
        Medium = 2,
        High = 3,
    }
}
