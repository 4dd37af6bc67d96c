namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
    /// <summary>
    /// The XML namespaces of the exchange format.
    /// </summary>
    internal static class Namespaces
    {
        public const string Dds2EtsXmlNamespace = ProjectData.XmlNamespace;
    }
}
