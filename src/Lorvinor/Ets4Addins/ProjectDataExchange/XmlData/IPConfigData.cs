/*
 * Holds a device's IP settings as XML attributes and renders them as one readable line.
 * AfterDeserialize turns empty attributes into null, and ToString skips null fields, so an empty
 * attribute leaves no trace in that line.
 */
using System.Text;
using System.Xml.Serialization;

namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
    public sealed class IPConfigData
    {
        [XmlAttribute("Assign")]
        public string Assign { get; set; }

        [XmlAttribute("IpAddress")]
        public string IpAddress { get; set; }

        [XmlAttribute("DefaultGateway")]
        public string DefaultGateway { get; set; }

        [XmlAttribute("SubnetMask")]
        public string SubnetMask { get; set; }

        [XmlAttribute("MacAddress")]
        public string MacAddress { get; set; }

        public override string ToString()
        {
            // Fields appear in the order Assign, IPAddress, SubnetMask, DefaultGateway,
            // MacAddress, which differs from the declaration order.
            var sb = new StringBuilder();
            if (Assign != null) sb.AppendFormat("Assign={0}", Assign);
            if (IpAddress != null)
            {
                // A separator is added only after an earlier field was written. With only
                // IpAddress and MacAddress set, the result is "IPAddress=..., MacAddress=...".
                // With nothing set, it is an empty string.
                if (sb.Length > 0) sb.Append(", ");
                sb.AppendFormat("IPAddress={0}", IpAddress);
            }
            if (SubnetMask != null)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.AppendFormat("SubnetMask={0}", SubnetMask);
            }
            if (DefaultGateway != null)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.AppendFormat("DefaultGateway={0}", DefaultGateway);
            }
            if (MacAddress != null)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.AppendFormat("MacAddress={0}", MacAddress);
            }
            return sb.ToString();
        }

        internal void AfterDeserialize(DeserializationContext context, DeviceInstanceData deviceInstance)
        {
            if (Assign == "") Assign = null;
            if (IpAddress == "") IpAddress = null;
            if (SubnetMask == "") SubnetMask = null;
            if (DefaultGateway == "") DefaultGateway = null;
            if (MacAddress == "") MacAddress = null;
        }
    }
}
