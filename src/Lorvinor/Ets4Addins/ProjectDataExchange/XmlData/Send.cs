/*
 * Written as a Send element under Connectors; adds nothing to ConnectorData.
 */
namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
	public sealed class Send : ConnectorData
	{
	}
}
