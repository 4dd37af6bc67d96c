namespace Lorvinor.EtsApps.AppFramework.Model
{
    /// <summary>
    /// The KNX medium numbers, written as "MT-&lt;number&gt;" in the exchange format.
    /// </summary>
    public enum MediumTypeNumber : byte
    {
        TP = 0,
        PL = 1,
        RF = 2,
        IP = 5,
        Unknown = 0xFF,
    }
}
