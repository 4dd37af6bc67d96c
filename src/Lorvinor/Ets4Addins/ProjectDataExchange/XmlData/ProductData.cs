using System.ComponentModel;
using System.Xml.Serialization;

namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
    /// <summary>
    /// Identified by ProductRefId together with Hardware2ProgramRefId; entries that share both are
    /// merged by adding their DeviceCounter values.
    /// </summary>
    public sealed class ProductData
    {
        /// <summary>
        /// counter for collected devices for this product / h2p
        /// </summary>
        [XmlAttribute("DeviceCounter")]
        public ushort DeviceCounter { get; set; }

        /// <summary>
        /// ReferenceId of associated Hardware2Program combination - if existing
        /// </summary>
        [XmlAttribute("Hardware2ProgramRefId")]
        public string Hardware2ProgramRefId { get; set; }

        /// <summary>
        /// ReferenceId of the product
        /// </summary>
        [XmlAttribute("ProductRefId")]
        public string ProductRefId { get; set; }

        /// <summary>
        /// order number
        /// </summary>
        [XmlAttribute("OrderNumber")]
        public string OrderNumber { get; set; }

        /// <summary>
        /// same as beginning in ProductRefId but stored explicity for ease of use
        /// </summary>
        [XmlAttribute("ManufacturerRefId")]
        public string ManufacturerRefId { get; set; }

        /// <summary>
        /// ManufacturerName is written as an attribute only when it is not null.
        /// </summary>
        [XmlAttribute("ManufacturerName")]
        public string ManufacturerName { get; set; }

        /// <summary>
        /// manufacturer id - if available, otherwise 0
        /// </summary>
        [XmlAttribute("ManufacturerId")]
        public ushort ManufacturerId { get; set; }

        /// <summary>
        /// application name, p.e. ABC123
        /// </summary>
        [XmlAttribute("ApplicationName")]
        public string ApplicationName { get; set; }

        /// <summary>
        /// product name, read from h2p
        /// </summary>
        [XmlAttribute("ProductName")]
        public string ProductName { get; set; }
        
        /// <summary>
        /// Stored as strings exactly as read, with no parsing or validation.
        /// </summary>
        [XmlAttribute("ApplicationProgramNumber")]
        public string ApplicationProgramNumber { get; set; }

        [XmlAttribute("ApplicationProgramVersion")]
        public string ApplicationProgramVersion { get; set; }

        /// <summary>
        /// name of second (reused) application program
        /// </summary>
        [XmlAttribute("ApplicationProgram2Name")]
        public string ApplicationProgram2Name { get; set; }

        /// <summary>
        /// number of second application program
        /// </summary>
        [XmlAttribute("ApplicationProgram2Number")]
        public string ApplicationProgram2Number { get; set; }

        /// <summary>
        /// application program 2 version
        /// </summary>
        [XmlAttribute("ApplicationProgram2Version")]
        public string ApplicationProgram2Version { get; set; }

        /// <summary>
        /// product requires the plug-in KnxProductExtender - must be installed
        /// </summary>
        [XmlAttribute]
        [DefaultValue(false)]
        public bool RequiresExternalSoftware { get; set; }

        /// <summary>
        /// product requires a plug-in to handle some specific mask entries (which can usually be ignored)
        /// </summary>
        [XmlAttribute]
        [DefaultValue(false)]
        public bool UsesPlugins { get; set; }

        /// <summary>
        /// Takes part in the load sequence so that ProjectData can treat all parts the same way; it
        /// does nothing yet.
        /// </summary>
        internal void AfterDeserialize(DeserializationContext context, ProjectData projectData)
        {
        }
    }
}
