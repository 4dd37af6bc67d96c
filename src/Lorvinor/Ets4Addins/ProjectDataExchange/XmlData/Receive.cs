/*
 * Written as a Receive element under Connectors; adds nothing to ConnectorData.
 */
namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
	public sealed class Receive : ConnectorData
	{
	}
}
