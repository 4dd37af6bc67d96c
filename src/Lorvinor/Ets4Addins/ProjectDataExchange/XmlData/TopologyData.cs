using Lorvinor.EtsApps.AppFramework.Model;

using Knx.Ets.Common.Types.Enumerations;

using Lorvinor.Ets4Addins.ProjectDataExchange.XmlData.Properties;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
    /// <summary>
    /// The topology part of the project.
    /// </summary>
    public sealed class TopologyData
    {
        /// <summary>
        /// Created up front and readonly, so Areas is never null and the serializer fills this same
        /// list.
        /// </summary>
        private readonly List<AreaData> _areas = new List<AreaData>();
        /// <summary>
        /// Kept null until used so an empty UnassignedDevices element is not written.
        /// </summary>
        private List<DeviceInstanceData> _unassignedDevices = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="TopologyData"/> class.
        /// </summary>
        public TopologyData()
        {
        }

        internal void AfterDeserialize(DeserializationContext context, InstallationData installation)
        {
            // Set before the areas are relinked, since they reach the installation through this
            // topology.
            this.Installation = installation;

            foreach (var area in this.Areas)
            {
                area.AfterDeserialize(context, this);
            }

            // Checks the field rather than the property so that an absent list is not created just
            // by relinking.
            if (_unassignedDevices != null)
            {
                foreach (var udev in this.UnassignedDevices)
                {
                    // Unassigned devices have no line or segment, so both are passed as null.
                    udev.AfterDeserialize(context, this, null, null);
                }
            }
        }

        internal void SetParentData(InstallationData installation)
        {
            if (installation == null)
            {
                throw new ArgumentNullException(nameof(installation));
            }

            this.Installation = installation;

            foreach (var area in this.Areas)
            {
                area.SetParentData(this);
            }

            if (_unassignedDevices != null)
            {
                foreach (var udev in this.UnassignedDevices)
                {
                    udev.SetParentTopologyData(this);
                }
            }
        }

        /// <summary>
        /// Gets the parent <see cref="InstallationData"/>.
        /// </summary>
        [XmlIgnore]
        public InstallationData Installation { get; private set; }

        /// <summary>
        /// Gets the list of areas. Only for (de-)serialization.
        /// </summary>
        [XmlElement("Area", Namespace = Namespaces.Dds2EtsXmlNamespace)]
        public List<AreaData> AreasForSerialization => _areas;

        /// <summary>
        /// Gets areas.
        /// </summary>
        [XmlIgnore]
        public IReadOnlyCollection<AreaData> Areas => this.AreasForSerialization;

        /// <summary>
        /// Adds an area into the topology.
        /// </summary>
        /// <param name="area">The area.</param>
        public void AddArea(AreaData area)
        {
            if (area == null)
            {
                throw new ArgumentNullException(nameof(area));
            }

            // Parent is set before the area joins the list; no uniqueness check on the area
            // address is made here.
            area.SetParentData(this);
            this.AreasForSerialization.Add(area);
        }

        /// <summary>
        /// Finds an area by its address.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <returns>The area or null, if not area with the address was found.</returns>
        public AreaData FindArea(byte address) => Areas.FirstOrDefault(a => a.Address == address);

        /// <summary>
        /// Gets the list of unassigned devices only for serialization.
        /// </summary>
        [XmlArray("UnassignedDevices", IsNullable = true)]
        [XmlArrayItem("DeviceInstance")]
        public List<DeviceInstanceData> UnassignedDevicesForSerialization => _unassignedDevices ?? (_unassignedDevices = new List<DeviceInstanceData>());

        /// <summary>
        /// Indicates if <see cref="UnassignedDevicesForSerialization"/> should be serialized.
        /// </summary>
        /// <returns>True, if the list contains any entries. Otherwise false.</returns>
        public bool ShouldSerializeUnassignedDevicesForSerialization() => _unassignedDevices != null && _unassignedDevices.Any();

        /// <summary>
        /// Gets unassigned devices.
        /// </summary>
        [XmlIgnore]
        public IReadOnlyCollection<DeviceInstanceData> UnassignedDevices => UnassignedDevicesForSerialization;

        internal void AddUnassignedDevice(DeviceInstanceData deviceInstanceData)
        {
            if (deviceInstanceData == null)
            {
                throw new ArgumentNullException(nameof(deviceInstanceData));
            }

            // Devices are matched by Id, so a second device with the same Id, or both with null
            // Ids, is not added.
            if (UnassignedDevices.All(d => d.Id != deviceInstanceData.Id))
            {
                deviceInstanceData.SetParentTopologyData(this);
                UnassignedDevicesForSerialization.Add(deviceInstanceData);
            }
        }

        internal bool RemoveUnassignedDevice(DeviceInstanceData deviceInstanceData)
        {
            if (!UnassignedDevices.Contains(deviceInstanceData))
            {
                return false;
            }

            // The device's topology back reference is left as it was.
            return UnassignedDevicesForSerialization.Remove(deviceInstanceData);
        }

        /// <summary>
        /// Iterates over all devices in all areas.
        /// </summary>
        [XmlIgnore]
        public IEnumerable<DeviceInstanceData> AllDevices
        {
            get
            {
                foreach (var area in Areas)
                {
                    foreach (var dev in area.AllDevices)
                    { 
                        yield return dev;
                    }
                }

                // Unassigned devices come after all area devices, and an unused list is never
                // created by enumerating.
                if (_unassignedDevices != null)
                {
                    foreach (var dev in UnassignedDevices)
                    {
                        yield return dev;
                    }
                }
            }
        }
    }
}
