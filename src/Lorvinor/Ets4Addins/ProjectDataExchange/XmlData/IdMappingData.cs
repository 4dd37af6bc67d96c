/*
 * Pairs an ExternalId with an EtsId, each stored as an XML attribute.
 */
using System.Xml.Serialization;

namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
    public class IdMappingData
    {
        [XmlAttribute("ExternalId")]
        public string ExternalId { get; set; }

        [XmlAttribute("EtsId")]
        public string EtsId { get; set; }
    }
}
