namespace MibeFen.Models
{
    /// <summary>Whether an account's bot process is up, as AutomationManager reports it.</summary>
    public enum WindowState { Stopped, Running }
}
