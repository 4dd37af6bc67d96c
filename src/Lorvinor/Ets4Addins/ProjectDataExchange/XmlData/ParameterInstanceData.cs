using System.Xml.Serialization;
using System.ComponentModel;

namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
    /// <summary>
    /// One parameter value of a device or of a module instance, linked to its parent after loading.
    /// </summary>
    public class ParameterInstanceData
    {
        #region Public Properties

        /// <summary>
        /// PID - not used any more for stored data!
        /// </summary>
        [XmlAttribute("ParameterId")]
        public string ParameterId { get; set; }

        // always skip serialize this!
        public bool ShouldSerializeParameterId()
        {
            // Returning false means ParameterId is read from older files but never written.
            return false;
        }

        /// <summary>
        /// SPARID
        /// </summary>
        [XmlAttribute("ParameterRefId")]
        public string ParameterRefId { get; set; }

        /// <summary>
        /// per channel for parameters always 0!
        /// </summary>
        [XmlAttribute("ApplProgIndex")]
        [DefaultValue(0)]
        public uint ApplProgIndex { get; set; }

        /// <summary>
        /// DefaultValue(0) leaves ApplProgIndex out of the output when it is 0.
        /// </summary>
        [XmlAttribute("Name")]
        public string Name { get; set; }

        /// <summary>
        /// text
        /// </summary>
        [XmlAttribute("Text")]
        public string Text { get; set; }

        /// <summary>
        /// param type
        /// </summary>
        [XmlAttribute("ParameterType")]
        public string ParameterType { get; set; }

        /// <summary>
        /// preset value
        /// </summary>
        [XmlAttribute("Value")]
        public string Value { get; set; }

        /// <summary>
        /// preset raw value
        /// </summary>
        [XmlAttribute("RawValue")]
        public string RawValue { get; set; }

        /// <summary>
        /// With DefaultValue(true), true is left out of the file, so a missing attribute means
        /// true; the deserializer does not apply DefaultValue, so a new object starts true.
        /// </summary>
        [XmlAttribute("IsUserWritable")]
        [DefaultValue(true)]
        public bool IsUserWritable { get; set; } = true;

        #endregion

        #region Private Properties

        /// <summary>
        /// set in AfterDeserialize from parent data
        /// </summary>
        [XmlIgnore]
        internal DeviceInstanceData Device { get; private set; }

        /// <summary>
        /// set in AfterDeserialize from parent data
        /// </summary>
        [XmlIgnore]
        internal ModuleInstanceData ModuleInstance { get; private set; }

        /// <summary>
        /// Rejects null so that Device is never cleared by this path.
        /// </summary>
        internal void SetParentData(DeviceInstanceData deviceInstanceData)
        {
            if (deviceInstanceData == null)
            {
                throw new System.ArgumentNullException(nameof(deviceInstanceData));
            }

            Device = deviceInstanceData;
        }

        internal void SetParentData(ModuleInstanceData moduleInstanceData)
        {
            if (moduleInstanceData == null)
            {
                throw new System.ArgumentNullException(nameof(moduleInstanceData));
            }

            ModuleInstance = moduleInstanceData;
        }

        #endregion

        #region Internal

        internal void AfterDeserialize(DeserializationContext context, DeviceInstanceData deviceInstanceData)
        {
            Device = deviceInstanceData;
        }

        /// <summary>
        /// ModuleInstance is set in both cases; Device is only taken from the module when the
        /// module has a device, otherwise it keeps its earlier value.
        /// </summary>
        internal void AfterDeserialize(DeserializationContext context, ModuleInstanceData moduleInstanceData)
        {
            ModuleInstance = moduleInstanceData;
            if (moduleInstanceData.DeviceInstance != null)
            {
                Device = moduleInstanceData.DeviceInstance;
            }
        }

        #endregion
    }
}
