using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Lorvinor.Ets4Addins.ProjectDataExchange.XmlData.Properties;
using Lorvinor.EtsApps.AppFramework.Model;

namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
    /// <summary>
    /// Class ModuleInstanceData.
    /// </summary>
    public class ModuleInstanceData
    {
        /// <summary>
        /// Gets or sets the unique identifier from the project file.
        /// </summary>
        /// <value>The unique identifier.</value>
        [XmlAttribute("Id")]
        public string Id { get; set; }

        /// <summary>
        /// Set by SetParentData or AfterDeserialize; cleared when the module is removed from its
        /// device.
        /// </summary>
        [XmlIgnore]
        public DeviceInstanceData DeviceInstance { get; private set; }

        /// <summary>
        /// Adds the provided <see cref="ComObjectInstanceData"/>.
        /// </summary>
        /// <param name="comObjectInstanceData"></param>
        internal void AddComObjectInstanceRefData(ComObjectInstanceData comObjectInstanceData)
        {
            if (comObjectInstanceData == null)
            {
                throw new System.ArgumentNullException(nameof(comObjectInstanceData));
            }

            // Duplicates are ignored, and an item that is already present keeps its existing
            // parent.
            if (!ComObjectInstances.Contains(comObjectInstanceData))
            {
                comObjectInstanceData.SetParentData(this);
                ComObjectInstancesForSerialization.Add(comObjectInstanceData);
            }
        }

        /// <summary>
        /// Adds the provided <see cref="ParameterInstanceData"/>.
        /// </summary>
        /// <param name="parameterInstanceData"></param>
        internal void AddParameterInstanceRefData(ParameterInstanceData parameterInstanceData)
        {
            if (parameterInstanceData == null)
            {
                throw new System.ArgumentNullException(nameof(parameterInstanceData));
            }

            if (!ParameterInstances.Contains(parameterInstanceData))
            {
                parameterInstanceData.SetParentData(this);
                ParameterInstancesForSerialization.Add(parameterInstanceData);
            }
        }

        /// <summary>
        /// Gets the parameter instances.
        /// </summary>
        /// <value>The parameter instances.</value>
        [XmlArray("ParameterInstances", IsNullable = true)]
        [XmlArrayItem("ParameterInstance")]
        public List<ParameterInstanceData> ParameterInstancesForSerialization => _parameterInstances ?? (_parameterInstances = new List<ParameterInstanceData>());
        
        /// <summary>
        /// Stays null until used, so ShouldSerialize can leave unused lists out of the XML.
        /// </summary>
        private List<ParameterInstanceData> _parameterInstances;

        public bool ShouldSerializeParameterInstancesForSerialization()
        {
            return _parameterInstances != null && _parameterInstances.Any();
        }

        /// <summary>
        /// Gets the comm object instances.
        /// </summary>
        /// <value>The comm object instances.</value>
        [XmlArray("ComObjectInstances", IsNullable = true)]
        [XmlArrayItem("ComObjectInstance")]
        public List<ComObjectInstanceData> ComObjectInstancesForSerialization => _comObjectInstances ?? (_comObjectInstances = new List<ComObjectInstanceData>());

        private List<ComObjectInstanceData> _comObjectInstances;

        public bool ShouldSerializeComObjectInstancesForSerialization()
        {
            return _comObjectInstances != null && _comObjectInstances.Any();
        }

        [XmlIgnore]
        public IReadOnlyCollection<ComObjectInstanceData> ComObjectInstances => ComObjectInstancesForSerialization;

        [XmlIgnore]
        public IReadOnlyCollection<ParameterInstanceData> ParameterInstances => ParameterInstancesForSerialization;

        /// <summary>
        /// Sets the parent <see cref="DeviceInstanceData"/> of this <see cref="ModuleInstanceData"/> instance.
        /// </summary>
        /// <param name="deviceInstanceData">The device instance data.</param>
        /// <exception cref="System.ArgumentNullException">deviceInstanceData</exception>
        internal void SetParentData(DeviceInstanceData deviceInstanceData)
        {
            if (deviceInstanceData == null)
            {
                throw new System.ArgumentNullException(nameof(deviceInstanceData));
            }

            DeviceInstance = deviceInstanceData;
        }

        /// <summary>
        /// Afters the deserialize of the DeviceInstance.
        /// </summary>
        /// <param name="context">The deserializationcontext.</param>
        /// <param name="deviceInstanceData">The <see cref="DeviceInstanceData"/>.</param>
        internal void AfterDeserialize(DeserializationContext context, DeviceInstanceData deviceInstanceData)
        {
            // Fix empty strings by setting them to null
            if (Id == "") { Id = null; }

            // Set before the children run so they can reach the device through this module.
            DeviceInstance = deviceInstanceData;

            if (_comObjectInstances != null)
            {
                foreach (ComObjectInstanceData comObjectInstanceDataRef in ComObjectInstances)
                {
                    comObjectInstanceDataRef.AfterDeserialize(context, this);
                }
            }

            if (_parameterInstances != null)
            {
                foreach (ParameterInstanceData parameterInstanceDataRef in ParameterInstances)
                {
                    parameterInstanceDataRef.AfterDeserialize(context, this);
                }
            }
        }

        internal void UnsetParentDevice()
        {
            DeviceInstance = null;
        }

        #region ILogEntry Members

        /// <summary>
        /// Unlike the device's list, this one holds only the module's own entries; the device
        /// copies those it lacks into its list whenever its InfoLogList is read.
        /// </summary>
        internal List<InfoLog> InfoLogList => _infoLogs ?? (_infoLogs = new List<InfoLog>());

        private List<InfoLog> _infoLogs;
        #endregion

        internal void Log(LogSeverity logSeverity, string text)
        {
            InfoLogList.Add(new InfoLog(logSeverity, text));
        }

        internal void LogFormat(LogSeverity logSeverity, string format, params object[] args)
        {
            Log(logSeverity, string.Format(format, args));
        }
    }
}
