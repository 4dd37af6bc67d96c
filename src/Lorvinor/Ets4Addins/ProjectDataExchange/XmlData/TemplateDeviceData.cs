using Knx.Ets.Common.Types.Enumerations;

using Lorvinor.EtsApps.AppFramework.Model;

using Lorvinor.Ets4Addins.ProjectDataExchange.XmlData.Properties;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
    /// <summary>
    /// Represents the information of a device product and its hard and software bindings,
    /// which allows to obtain the information even if ETS Product Database is not available. Its purpose is to allow for
    /// more flexibilty in the later import (or synchronization) part of project data exchange.
    /// </summary>
    [DebuggerDisplay("{Id} {Name}")]
    public sealed class TemplateDeviceData
    {
        /// <summary>
        /// Gets or sets the id of the device. Corresponds with <see cref="DeviceInstanceData.Id"/> and must therefore be unique within the device pool file.
        /// </summary>
        [XmlAttribute("Id")]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the name of the device.
        /// </summary>
        [XmlAttribute("Name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the design of the installed application.
        /// </summary>
        [XmlAttribute("ApplicationName")]
        public string ApplicationName { get; set; }

        /// <summary>
        /// Gets or sets the name of the device manufacturer. Will not be used to determine compatibility.
        /// </summary>
        [XmlAttribute("ManufacturerName")]
        public string ManufacturerName { get; set; }

        /// <summary>
        /// Gets or sets the id of the device manufacturer. Should be unique for each manufacturer as registered to KNX.
        /// </summary>
        [XmlAttribute("ManufacturerRefId")]
        public string ManufacturerRefId { get; set; }

        /// <summary>
        /// Gets or sets the id of the device product.
        /// </summary>
        [XmlAttribute("ProductRefId")]
        public string ProductRefId { get; set; }

        /// <summary>
        /// Gets or sets the id of the hard- and software combination.
        /// </summary>
        [XmlAttribute("Hardware2ProgramRefId")]
        public string Hardware2ProgramRefId { get; set; }

        /// <summary>
        /// Gets or sets the application program number. This field is
        /// used by ETS for the identification of the application by another
        /// way as the the <see cref="HP"/> etc. data. If a device is inserted
        /// into ETS and the storec HP data cannot find a match - including a fallback
        /// for the <see cref="HP.MaskVersion"/> the number and version fields are used for finding another match.
        /// </summary>
        [DefaultValue(null)]
        [XmlAttribute("ApplicationProgramNumber")]
        public string ApplicationProgramNumber { get; set; }

        /// <summary>
        /// Gets or sets the application program version. This field is
        /// used by ETS for the identification of the application by another
        /// way as the the <see cref="HP"/> etc. data. If a device is inserted
        /// into ETS and the storec HP data cannot find a match - including a fallback
        /// for the <see cref="HP.MaskVersion"/> the number and version fields are used for finding another match.
        /// </summary>
        [DefaultValue(null)]
        [XmlAttribute("ApplicationProgramVersion")]
        public string ApplicationProgramVersion { get; set; }

        /// <summary>
        /// Returns the parent <see cref="ProjectData"/>.
        /// </summary>
        [XmlIgnore]
        public ProjectData Project { get; private set; }

        /// <summary>
        /// Found by matching Id against every device in the default installation's topology; null
        /// when no project is attached or no device matches.
        /// </summary>
        [XmlIgnore]
        public string AddressString
        {
            get
            {
                var deviceInstance = Project?.DefaultInstallation?.TopologyData?.AllDevices.FirstOrDefault(a => a.Id == Id);
                return deviceInstance?.AddressString;
            }
        }

        /// <summary>
        /// Outputs template data in a human readable way.
        /// </summary>
        [XmlIgnore]
        public string TemplateDataInfoString
        {
            get
            {
                var sb = new StringBuilder();
                sb.Append(ManufacturerName);
                // Only present fields are appended, each after a comma, starting with the
                // manufacturer name, which may be empty.
                if (!string.IsNullOrEmpty(OrderNumber))
                {
                    sb.AppendFormat(", OrderNumber \"{0}\"", OrderNumber);
                }

                if (!string.IsNullOrEmpty(ApplicationName))
                {
                    sb.AppendFormat(", ApplicationName \"{0}\"", ApplicationName);
                }

                if (!string.IsNullOrEmpty(ApplicationProgramNumber))
                {
                    sb.AppendFormat(", ApplicationProgramNumber \"{0}\"", ApplicationProgramNumber);
                }

                if (!string.IsNullOrEmpty(ApplicationProgramVersion))
                {
                    sb.AppendFormat(", ApplicationProgramVersion \"{0}\"", ApplicationProgramVersion);
                }

                if (!string.IsNullOrEmpty(Hardware2ProgramRefId))
                {
                    sb.AppendFormat(", Hardware2ProgramRefId \"{0}\"", Hardware2ProgramRefId);
                }

                if (!string.IsNullOrEmpty(ProductRefId))
                {
                    sb.AppendFormat(", ProductRefId \"{0}\"", ProductRefId);
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Gets the indicator for completeness to support clean import.
        /// </summary>
        [XmlIgnore]
        public bool CompleteForImport
        {
            get
            {
                // Either a device identifier alone, or both the product and hardware-to-program
                // ids together, are enough for import.
                if (this.EtsDeviceIdentifier != null)
                {
                    return true;
                }

                if (EtsProductRefId != null && EtsHardware2ProgramRefId != null)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Gets or sets the order number.
        /// </summary>
        [XmlIgnore]
        public string OrderNumber { get; set; }

        /// <summary>
        /// These Ets values are kept out of XML, so they must be filled again after each load.
        /// </summary>
        [XmlIgnore]
        public string EtsDeviceIdentifier { get; set; }

        [XmlIgnore]
        public string EtsProductRefId { get; set; }

        [XmlIgnore]
        public string EtsHardware2ProgramRefId { get; set; }

        [XmlIgnore]
        public string EtsOrderNumber { get; set; }

        [XmlIgnore]
        public string EtsManufacturerRefId { get; set; }

        [XmlIgnore]
        public string EtsManufacturerName { get; set; }

        [XmlIgnore]
        public string EtsApplicationName { get; set; }

        internal void SetParentData(ProjectData projectData)
        {
            if (projectData == null)
            {
                throw new ArgumentNullException(nameof(projectData));
            }

            this.Project = projectData;
        }

        /// <summary>
        /// Created on first access; RemoveDeviceInstanceRef relies on a null list meaning nothing
        /// to remove.
        /// </summary>
        private List<DeviceInstanceRefData> _deviceInstanceRefs = null;

        /// <summary>
        /// Reference data lists to devices with relation to this device reference.
        /// </summary>
        [XmlIgnore]
        public IReadOnlyCollection<DeviceInstanceRefData> DeviceInstanceRefs => _deviceInstanceRefs ?? (_deviceInstanceRefs = new List<DeviceInstanceRefData>());

        internal void AddDeviceInstanceRef(DeviceInstanceRefData deviceInstanceRefData)
        {
            if (deviceInstanceRefData == null)
            {
                throw new ArgumentNullException(nameof(deviceInstanceRefData));
            }

            // A reference with the same RefId is ignored even if it is a different object, so each
            // RefId is held at most once.
            if (DeviceInstanceRefs.FirstOrDefault(d => d.RefId == deviceInstanceRefData.RefId) != null)
            {
                // Prevent duplicates
                return;
            }

            // Reading DeviceInstanceRefs has already created the list, so _deviceInstanceRefs is
            // not null below.
            if (!DeviceInstanceRefs.Contains(deviceInstanceRefData))
            {
                deviceInstanceRefData.SetParentData(this);
                _deviceInstanceRefs.Add(deviceInstanceRefData);
            }
        }

        internal bool RemoveDeviceInstanceRef(DeviceInstanceRefData deviceInstanceRefData)
        {
            if (_deviceInstanceRefs == null)
            {
                return false;
            }

            if (_deviceInstanceRefs.Remove(deviceInstanceRefData))
            {
                deviceInstanceRefData.UnsetParentData();
                return true;
            }

            return false;
        }

        [XmlIgnore]
        internal Func<IEtsObject> EtsObject { get; set; }

        /// <summary>
        /// Registers the template by Id in the load context so references can be resolved;
        /// templates with no Id are not registered.
        /// </summary>
        internal void AfterDeserialize(DeserializationContext context, ProjectData projectData)
        {
            this.Project = projectData;
            if (this.Id == "")
            {
                this.Id = null;
            }

            if (this.Id != null)
            {
                try
                {
                    // Dictionary.Add throws on a repeated key; the first template with an Id wins
                    // and later ones are only logged.
                    context.DeviceTemplates.Add(this.Id, this);
                }
                catch (ArgumentException)
                {
                    context.Project.Log(LogSeverity.Warning, string.Format(Resources.InfoLog_IdNotUnique, this.Id), null);
                }
            }
        }
    }
}
