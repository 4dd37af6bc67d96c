namespace Lorvinor.EtsApps.AppFramework.Model
{
    /// <summary>
    /// An object of the ETS project that a log entry or a data object can refer to.
    /// </summary>
    public interface IEtsObject
    {
    }
}
