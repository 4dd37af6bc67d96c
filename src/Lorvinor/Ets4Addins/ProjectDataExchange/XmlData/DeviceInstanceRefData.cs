/*
 * A reference from a building part, a trade or a template device to a device instance, written to
 * XML only as RefId. After deserialization, AfterSerialize looks RefId up in context.Devices,
 * which DeviceInstanceData.AfterDeserialize fills, so the devices must be processed first. On a
 * match it links both ways: the device gets its space or trade, and this reference gets the
 * device.
 */
using System;
using System.Xml.Serialization;

namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
    /// <summary>
    /// Class DeviceInstanceRefData.
    /// </summary>
    public class DeviceInstanceRefData
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceInstanceRefData" /> class.
        /// </summary>
        public DeviceInstanceRefData()
        {
        }

        /// <summary>
        /// RefId takes the Id as the device's setter already normalized it (for example "{abc}"
        /// becomes "DI-abc"), matching the keys in context.Devices.
        /// </summary>
        public DeviceInstanceRefData(DeviceInstanceData deviceData)
        {
            DeviceInstanceData = deviceData;
            RefId = deviceData.Id;
        }

        internal void SetParentData(BuildingPartData buildingPartData)
        {
            if (buildingPartData == null)
            {
                throw new ArgumentNullException(nameof(buildingPartData));
            }

            _buildingPartData = buildingPartData;
        }

        internal void SetParentData(TradeData tradeData)
        {
            if (tradeData == null)
            {
                throw new ArgumentNullException(nameof(tradeData));
            }

            _tradeData = tradeData;
        }

        internal void SetParentData(TemplateDeviceData templateDeviceData)
        {
            if (templateDeviceData == null)
            {
                throw new ArgumentNullException(nameof(templateDeviceData));
            }

            _templateDeviceData = templateDeviceData;
        }

        /// <summary>
        /// Only the template parent is cleared; building part and trade links stay.
        /// </summary>
        internal void UnsetParentData()
        {
            _templateDeviceData = null;
        }
        
        private BuildingPartData _buildingPartData;
        private TradeData _tradeData;
        private TemplateDeviceData _templateDeviceData;

        [XmlAttribute]
        public string RefId { get; set; }

        [XmlIgnore]
        public DeviceInstanceData DeviceInstanceData { get; private set; }

        internal void AfterSerialize(DeserializationContext context, BuildingPartData buildingPartData)
        {
            _buildingPartData = buildingPartData;

            // An empty or unknown RefId leaves DeviceInstanceData null and the device untouched,
            // though the parent field above is still set.
            if (!string.IsNullOrEmpty(RefId) && context.Devices.TryGetValue(RefId, out var deviceData))
            {
                deviceData.SetSpace(buildingPartData);
                DeviceInstanceData = deviceData;
            }
        }

        internal void AfterSerialize(DeserializationContext context, TradeData tradeData)
        {
            _tradeData = tradeData;

            // Same lookup as for building parts, but sets the device's trade instead of its space.
            if (!string.IsNullOrEmpty(RefId) && context.Devices.TryGetValue(RefId, out var deviceData))
            {
                deviceData.SetTrade(tradeData);
                DeviceInstanceData = deviceData;
            }
        }
    }
}
