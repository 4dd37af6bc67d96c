using System;
using System.Xml.Serialization;

namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
    /// <summary>
    /// Serves the reference of a device template.
    /// </summary>
    public sealed class TemplateDeviceRefData
    {
        private ProjectData _projectData;
        private TemplateDeviceData _templateDeviceData;

        /// <summary>
        /// Initializes a new instance of the <see cref="TemplateDeviceRefData"/> class.
        /// </summary>
        /// <param name="templateDeviceData">The <see cref="TemplateDeviceData"/>.</param>
        public TemplateDeviceRefData(TemplateDeviceData templateDeviceData)
        {
            // Throws if templateDeviceData is null, because its Id is read on the next line.
            _templateDeviceData = templateDeviceData;
            RefId = templateDeviceData.Id;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TemplateDeviceRefData"/> class.
        /// </summary>
        public TemplateDeviceRefData()
        {
        }

        /// <summary>
        /// Gets or sets the referenced <see cref="TemplateDeviceData"/>. Setting it also updates <see cref="RefId"/>.
        /// </summary>
        [XmlIgnore]
        public TemplateDeviceData TemplateDeviceData
        {
            get => _templateDeviceData;
            set
            {
                _templateDeviceData = value;
                // Keeps RefId in step with the referenced template; clearing the template clears
                // RefId too.
                RefId = value?.Id;
            }
        }

        /// <summary>
        /// Gets or sets the ref id for referencing <see cref="TemplateDeviceData"/>.
        /// </summary>
        [XmlAttribute("RefId")]
        public string RefId { get; set; }

        /// <summary>
        /// Stores the owning project only; the template link is not resolved here.
        /// </summary>
        internal void SetParentData(ProjectData projectData)
        {
            if (projectData == null)
            {
                throw new ArgumentNullException(nameof(projectData));
            }

            _projectData = projectData;
        }
    }
}
