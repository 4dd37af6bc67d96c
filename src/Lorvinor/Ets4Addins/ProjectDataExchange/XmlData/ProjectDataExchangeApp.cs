/*
 * Holds one shared Logger, created when the class is first used.
 */
namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
    internal class ProjectDataExchangeApp
    {
        public static Logger Logger = new Logger();
    }
}
