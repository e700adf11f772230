namespace SoldeNia.WPF.Shared.Notifications
{
    /// <summary>
    /// What a notification carries.
    /// </summary>
    public enum MessageTypes
    {
        Info,
        OK,
        ERROR,
        Data,
        APP_SETTINGS,
        TickTack,
    }
}
