namespace Lorvinor.EtsApps.AppFramework.Model
{
    /// <summary>
    /// The severity of an <c>InfoLog</c> entry.
    /// </summary>
    public enum LogSeverity
    {
        Info,
        Warning,
        Error,
    }
}
