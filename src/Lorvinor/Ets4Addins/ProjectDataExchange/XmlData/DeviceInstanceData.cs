using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Lorvinor.EtsApps.AppFramework.Model;
using Lorvinor.Ets4Addins.ProjectDataExchange.XmlData.Properties;
using Knx.Ets.Common.Types.Enumerations;

namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
    /// <summary>
    /// Class DeviceInstanceData.
    /// </summary>
    [DebuggerDisplay("{AddressString} {Name} ({Id})")]
    public sealed class DeviceInstanceData
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceInstanceData" /> class.
        /// </summary>
        public DeviceInstanceData()
        {
            // The parameterless constructor is the one XmlSerializer uses, so a device read from
            // XML starts with no address until the Address attribute is applied.
            _address = null;
            ValidAddress = false;
        }

        /// <summary>
        /// A plain byte is always within 0..255, so the address is marked valid without further
        /// checks.
        /// </summary>
        public DeviceInstanceData(byte address)
        {
            _address = address;
            ValidAddress = true;
        }

        /// <summary>
        /// A null address leaves the device unaddressed; ValidAddress mirrors HasValue so the two
        /// never disagree after construction.
        /// </summary>
        public DeviceInstanceData(byte? address)
        {
            _address = address;
            ValidAddress = address.HasValue;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Set only by the constructors and the address setters, so it stays in step with _address;
        /// AddressString relies on it to choose between a numeric and a placeholder address.
        /// </summary>
        [XmlIgnore] public bool ValidAddress { get; private set; }

        private string _id;

        /// <summary>
        /// Gets or sets the unique identifier from the project file.
        /// </summary>
        /// <value>The unique identifier.</value>
        [XmlAttribute("Id")]
        public string Id
        {
            get => _id;
            set
            {
                // Empty or null ids are stored as a single space rather than null, so the getter
                // never returns null or empty after this setter runs.
                if (string.IsNullOrEmpty(value))
                {
                    _id = " ";
                    return;
                }

                // remove "{" and "}" from GUID
                if (value.StartsWith("{"))
                {
                    // A braced GUID gets a prefix instead of its opening brace, e.g. "{1234}"
                    // becomes "DI-1234"; ids without a leading brace are kept unchanged.
                    value = value.Replace("{", "DI-");
                    value = value.Replace("}", "");
                    _id = value;
                    return;
                }

                _id = value;
            }
        }

        #region Address, InstallationHints, CompletionStatus, ManufacturerID and LastModified

        private byte? _address;

        /// <summary>
        /// Gets or sets the address.
        /// </summary>
        /// <value>The address.</value>
        /// <exception cref="System.ArgumentOutOfRangeException">value</exception>
        [XmlAttribute("Address")]
        public string Address
        {
            get
            {
                if (_address == null)
                {
                    return null;
                }

                // Reading a non-null address also marks it valid, which re-syncs the flag if
                // _address was set without going through the setters.
                ValidAddress = true;
                return $"{_address.Value}";
            }
            set
            {
                // An empty string or "-" is the serialized form of "no address" and clears it
                // without logging a warning.
                if (!string.IsNullOrEmpty(value) && value != "-")
                {
                    try
                    {
                        // Non-numeric or negative text makes Convert throw; the catch below turns
                        // that into a warning and a cleared address, so a bad value never reaches
                        // the caller.
                        uint tempAddress = Convert.ToUInt32(value);
                        // Device addresses must fit in one byte, e.g. "300" is rejected while
                        // "255" is accepted.
                        if (tempAddress > 255u)
                        {
                            throw new ArgumentOutOfRangeException(nameof(value), value,
                                Resources.ValidationError_DeviceAddressRange);
                        }

                        // The uniqueness check only runs once a parent line is known, so during
                        // XML reading, before the line is set, duplicates within a line are not
                        // caught here.
                        if (Line?.FindDevice((byte)tempAddress) != null)
                        {
                            throw new ArgumentException(Resources.ValidationError_DeviceAddressUnique, nameof(value));
                        }

                        _address = (byte)tempAddress;
                        ValidAddress = true;
                    }
                    catch (Exception)
                    {
                        // Both the range and uniqueness exceptions end up here, so the setter
                        // never throws; the address is cleared instead.
                        ProjectDataExchangeApp.Logger.WarnFormat("No valid value für Address {0}", value);
                        _address = null;
                        ValidAddress = false;
                    }

                    return;
                }

                _address = null;
                ValidAddress = false;
            }
        }

        /// <summary>
        /// Gets or sets the name. OPTIONAL
        /// </summary>
        /// <value>The name.</value>
        /// Befüllt mit NamedObject.Name
        [XmlAttribute("Name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the comment. OPTIONAL
        /// </summary>
        /// <value>The comment.</value>
        /// Befüllt mit NamedObject.Comment
        [XmlAttribute("Comment")]
        public string Comment { get; set; }

        /// <summary>
        /// Gets or sets the description. OPTIONAL
        /// </summary>
        /// <value>The description.</value>
        /// Befüllt mit DeviceInstance.Description
        [XmlAttribute("Description")]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the completion status. OPTIONAL
        /// </summary>
        /// <value>The completion status.</value>
        /// Befüllt mit DeviceInstance.CompletionStatus
        [XmlAttribute("CompletionStatus")]
        [DefaultValue(CompletionStatus.Undefined)]
        public CompletionStatus CompletionStatus { get; set; }


        /// <summary>
        /// Gets or sets the manufacturer identifier. OPTIONAL
        /// </summary>
        /// <value>The manufacturer identifier.</value>
        /// Befüllt mit ManufacturerId
        [XmlAttribute]
        [DefaultValue(0)]
        public ushort ManufacturerID { get; set; }

        /// <summary>
        /// Gets or sets the last modified date. OPTIONAL
        /// </summary>
        /// <value>The last modified date.</value>
        /// Befüllt mit DeviceInstance.LastModified
        [XmlAttribute]
        public DateTime LastModified { get; set; }

        /// <summary>
        /// Called by XmlSerializer by naming convention; an unset DateTime is left out of the
        /// output instead of being written as the minimum date.
        /// </summary>
        public bool ShouldSerializeLastModified()
        {
            return LastModified != default;
        }

        /// <summary>
        /// Gets or sets the installation hints. OPTIONAL
        /// </summary>
        /// <value>The installation hints.</value>
        /// Befüllt mit DeviceInstance.InstallationHints
        [XmlAttribute]
        public string InstallationHints { get; set; }

        /// <summary>
        /// Gets or sets the Hardware2ProgramtRefId
        /// </summary>
        /// <value>The Hardware2ProgramtRefId.</value>
        /// Befüllt mit DeviceInstance.Hardware2ProgramRefId
        [XmlAttribute]
        public string Hardware2ProgramRefId { get; set; }

        /// <summary>
        /// Gets or sets the OrderNumber.
        /// </summary>
        /// <value>The OrderNumber.</value>
        /// Befüllt mit DeviceInstance.OrderNumber
        [XmlAttribute]
        public string OrderNumber { get; set; }

        /// <summary>
        /// Gets or shes the SerialNumber.
        /// </summary>
        /// <value>The SerialNumber.</value>
        /// Befüllt mit DeviceInstance.SerialNumber
        [XmlAttribute]
        public string SerialNumber { get; set; }

        /// <summary>
        /// Gets or shes the ApplicationName.
        /// </summary>
        /// <value>The ApplicationName.</value>
        /// Befüllt mit DeviceInstance.ApplicationProgramRefId.split("-")[4]
        [XmlAttribute("ApplicationName")]
        public string ApplicationName { get; set; }

        /// <summary>
        /// Gets or shes the ProductName.
        /// </summary>
        /// <value>The ProductName.</value>
        /// Befüllt mit DeviceInstance.Hardware2ProgramRefId.split("-")[4]
        [XmlAttribute("ProductName")]
        public string ProductName { get; set; }

        /// <summary>
        /// Gets or shes the IndividualAddressLoaded.
        /// </summary>
        /// <value>The IndividualAddressLoaded.</value>
        /// Befüllt mit DeviceInstance.ProgrammingData
        [XmlAttribute("IndividualAddressLoaded")]
        public bool IndividualAddressLoadedForSerialization { get; set; }

        /// <summary>
        /// Gets or shes the IndividualAddressLoadedForSerializationSpecified.
        /// </summary>
        /// <value>The IndividualAddressLoadedForSerializationSpecified.</value>
        /// Befüllt mit DeviceInstance.ProgrammingData
        [XmlIgnore]
        public bool IndividualAddressLoadedForSerializationSpecified { get; set; }

        /// <summary>
        /// Gets or shes the IndividualAddressLoaded.
        /// </summary>
        /// <value>The IndividualAddressLoaded.</value>
        /// Befüllt mit DeviceInstance.ProgrammingData
        [XmlIgnore]
        public bool? IndividualAddressLoaded
        {
            // The bool attribute together with its Specified flag models a three-state value: when
            // Specified is false the attribute is omitted and the property reads null.
            get => IndividualAddressLoadedForSerializationSpecified
                ? (bool?)IndividualAddressLoadedForSerialization
                : null;
            set
            {
                // Setting null clears only the Specified flag and keeps the old bool, which stays
                // hidden because the getter checks Specified first.
                IndividualAddressLoadedForSerializationSpecified = value != null;
                if (value != null)
                {
                    IndividualAddressLoadedForSerialization = (bool)value;
                }
            }
        }

        /// <summary>
        /// Gets or shes the ApplicationProgramLoaded.
        /// </summary>
        /// <value>The ApplicationProgramLoaded.</value>
        /// Befüllt mit DeviceInstance.ProgrammingData
        [XmlAttribute("ApplicationProgramLoaded")]
        public bool ApplicationProgramLoadedForSerialization { get; set; }

        /// <summary>
        /// Gets or shes the ApplicationProgramLoadedForSerializationSpecified.
        /// </summary>
        /// <value>The ApplicationProgramLoadedForSerializationSpecified.</value>
        /// Befüllt mit DeviceInstance.ProgrammingData
        [XmlIgnore]
        public bool ApplicationProgramLoadedForSerializationSpecified { get; set; }

        /// <summary>
        /// Gets or shes the ApplicationProgramLoaded.
        /// </summary>
        /// <value>The ApplicationProgramLoaded.</value>
        /// Befüllt mit DeviceInstance.ProgrammingData
        [XmlIgnore]
        public bool? ApplicationProgramLoaded
        {
            get => ApplicationProgramLoadedForSerializationSpecified
                ? (bool?)ApplicationProgramLoadedForSerialization
                : null;
            set
            {
                ApplicationProgramLoadedForSerializationSpecified = value != null;
                if (value != null)
                {
                    ApplicationProgramLoadedForSerialization = (bool)value;
                }
            }
        }

        /// <summary>
        /// Gets or shes the CommunicationPartLoaded.
        /// </summary>
        /// <value>The CommunicationPartLoaded.</value>
        /// Befüllt mit DeviceInstance.ProgrammingData
        [XmlAttribute("CommunicationPartLoaded")]
        public bool CommunicationPartLoadedForSerialization { get; set; }

        /// <summary>
        /// Gets or shes the CommunicationPartLoadedForSerializationSpecified.
        /// </summary>
        /// <value>The CommunicationPartLoadedForSerializationSpecified.</value>
        /// Befüllt mit DeviceInstance.ProgrammingData
        [XmlIgnore]
        public bool CommunicationPartLoadedForSerializationSpecified { get; set; }

        /// <summary>
        /// Gets or shes the CommunicationPartLoaded.
        /// </summary>
        /// <value>The CommunicationPartLoaded.</value>
        /// Befüllt mit DeviceInstance.ProgrammingData
        [XmlIgnore]
        public bool? CommunicationPartLoaded
        {
            get => CommunicationPartLoadedForSerializationSpecified
                ? (bool?)CommunicationPartLoadedForSerialization
                : null;
            set
            {
                CommunicationPartLoadedForSerializationSpecified = value != null;
                if (value != null)
                {
                    CommunicationPartLoadedForSerialization = (bool)value;
                }
            }
        }

        /// <summary>
        /// Gets or shes the ParametersLoaded.
        /// </summary>
        /// <value>The ParametersLoaded.</value>
        /// Befüllt mit DeviceInstance.ProgrammingData
        [XmlAttribute("ParametersLoaded")]
        public bool ParametersLoadedForSerialization { get; set; }

        /// <summary>
        /// Gets or shes the ParametersLoadedForSerializationSpecified.
        /// </summary>
        /// <value>The ParametersLoadedForSerializationSpecified.</value>
        /// Befüllt mit DeviceInstance.ProgrammingData
        [XmlIgnore]
        public bool ParametersLoadedForSerializationSpecified { get; set; }

        /// <summary>
        /// Gets or shes the ParametersLoaded.
        /// </summary>
        /// <value>The ParametersLoaded.</value>
        /// Befüllt mit DeviceInstance.ProgrammingData
        [XmlIgnore]
        public bool? ParametersLoaded
        {
            get => ParametersLoadedForSerializationSpecified ? (bool?)ParametersLoadedForSerialization : null;
            set
            {
                ParametersLoadedForSerializationSpecified = value != null;
                if (value != null)
                {
                    ParametersLoadedForSerialization = (bool)value;
                }
            }
        }

        /// <summary>
        /// Gets or shes the MediumConfigLoaded.
        /// </summary>
        /// <value>The MediumConfigLoaded.</value>
        /// Befüllt mit DeviceInstance.ProgrammingData
        [XmlAttribute("MediumConfigLoaded")]
        public bool MediumConfigLoadedForSerialization { get; set; }

        /// <summary>
        /// Gets or shes the MediumConfigLoadedForSerializationSpecified.
        /// </summary>
        /// <value>The MediumConfigLoadedForSerializationSpecified.</value>
        /// Befüllt mit DeviceInstance.ProgrammingData
        [XmlIgnore]
        public bool MediumConfigLoadedForSerializationSpecified { get; set; }

        /// <summary>
        /// Gets or shes the MediumConfigLoaded.
        /// </summary>
        /// <value>The MediumConfigLoaded.</value>
        /// Befüllt mit DeviceInstance.ProgrammingData
        [XmlIgnore]
        public bool? MediumConfigLoaded
        {
            get => MediumConfigLoadedForSerializationSpecified ? (bool?)MediumConfigLoadedForSerialization : null;
            set
            {
                MediumConfigLoadedForSerializationSpecified = value != null;
                if (value != null)
                {
                    MediumConfigLoadedForSerialization = (bool)value;
                }
            }
        }

        #endregion

        #region ParameterInstances, ComObjectInstances, ModuleInstances

        /// <summary>
        /// Gets the parameter instances.
        /// </summary>
        /// <value>The parameter instances.</value>
        /// Befüllt mit DeviceInstance.ParameterInstances.Select(v => v.ParameterInstanceRefData);
        [XmlArray("ParameterInstances", IsNullable = true)]
        [XmlArrayItem("ParameterInstance")]
        public List<ParameterInstanceData> ParameterInstancesForSerialization => _parameterInstances ??= new List<ParameterInstanceData>();

        /// <summary>
        /// Left null until first accessed so that ShouldSerialize can tell "never used" from
        /// "used"; the public property creates the list on demand.
        /// </summary>
        private List<ParameterInstanceData> _parameterInstances;

        /// <summary>
        /// An empty or never-created list is omitted from the XML instead of being written as an
        /// empty element.
        /// </summary>
        public bool ShouldSerializeParameterInstancesForSerialization()
        {
            return _parameterInstances != null && _parameterInstances.Any();
        }

        /// <summary>
        /// Gets the comm object instances.
        /// </summary>
        /// <value>The comm object instances.</value>
        /// Befüllt mit DeviceInstance.ChannelType.Instances.SelectMany(i => i.CommObjectInstances).Select(c => c.CommObjectInstanceRefData);
        [XmlArray("ComObjectInstances", IsNullable = true)]
        [XmlArrayItem("ComObjectInstance")]
        public List<ComObjectInstanceData> ComObjectInstancesForSerialization => _comObjectInstances ?? (_comObjectInstances = new List<ComObjectInstanceData>());

        private List<ComObjectInstanceData> _comObjectInstances;

        public bool ShouldSerializeComObjectInstancesForSerialization()
        {
            return _comObjectInstances != null && _comObjectInstances.Any();
        }

        /// <summary>
        /// Gets the module instances.
        /// </summary>
        /// <value>The module instances.</value>
        /// Befüllt mit DeviceInstance.ModuleInstances.Select(v => v.ModuleInstanceData);
        [XmlArray("ModuleInstances", IsNullable = true)]
        [XmlArrayItem("ModuleInstance")]
        public List<ModuleInstanceData> ModuleInstancesForSerialization => _moduleInstances ?? (_moduleInstances = new List<ModuleInstanceData>());

        private List<ModuleInstanceData> _moduleInstances;

        public bool ShouldSerializeModuleInstancesForSerialization()
        {
            return _moduleInstances != null && _moduleInstances.Any();
        }

        /// <summary>
        /// Read-only views over the same lists; going through them still creates the backing list,
        /// so code that must not allocate checks the private fields instead.
        /// </summary>
        [XmlIgnore]
        public IReadOnlyCollection<ComObjectInstanceData> ComObjectInstances => ComObjectInstancesForSerialization;

        [XmlIgnore]
        public IReadOnlyCollection<ParameterInstanceData> ParameterInstances => ParameterInstancesForSerialization;

        [XmlIgnore]
        public IReadOnlyCollection<ModuleInstanceData> ModuleInstances => ModuleInstancesForSerialization;

        #endregion

        #region Internal PlugIn Data

        [XmlAttribute, DefaultValue(false)]
        public bool IgnoreParameters { get; set; }

        [XmlAttribute, DefaultValue(false)]
        public bool RequiresExternalSoftware { get; set; }

        [XmlAttribute, DefaultValue(false)]
        public bool UsesPlugins { get; set; }

        /// <summary>
        /// Cache for ProgrammingFlagsString; it is never reset here, so flag changes made after the
        /// first read do not show in that string.
        /// </summary>
        private string _programmingFlags;

        #endregion

        #region Sub-elenents

        /// <summary>
        /// Gets the template device reference data.
        /// </summary>
        /// <value>The template device reference data.</value>
        /// Befüllt mit DeviceInstance.DeviceTemplate
        [XmlElement("TemplateDevice")]
        public TemplateDeviceRefData TemplateDeviceRefData { get; set; }

        /// <summary>
        /// Gets the ip config.
        /// </summary>
        /// <value>The ip config.</value>
        /// Befüllt mit DeviceInstance.IPConfig
        [XmlElement("IPConfig")]
        public IPConfigData IpConfig { get; set; }

        #endregion

        #region Parents

        /// <summary>
        /// Gets the segment.
        /// </summary>
        /// <value>The segment.</value>
        /// Wird beim Import gesetzt.
        [XmlIgnore]
        public SegmentData Segment { get; private set; }

        /// <summary>
        /// Gets the line.
        /// </summary>
        /// <value>The line.</value>
        /// Wird beim Import gesetzt.
        [XmlIgnore]
        public LineData Line { get; private set; }

        /// <summary>
        /// Gets the area.
        /// </summary>
        /// <value>The area.</value>
        /// Wird beim Export gesetzt.
        [XmlIgnore]
        public AreaData Area => Line?.Area;

        /// <summary>
        /// Gets the installation.
        /// </summary>
        /// <value>The installation.</value>
        /// Wird beim Export gesetzt.
        [XmlIgnore]
        public InstallationData Installation => Topology?.Installation;

        /// <summary>
        /// Gets the topology.
        /// </summary>
        /// <value>The topology.</value>
        /// Wird beim Export gesetzt.
        [XmlIgnore]
        public TopologyData Topology { get; private set; }

        /// <summary>
        /// Gets the space.
        /// </summary>
        /// <value>The space.</value>
        /// Wird beim Export gesetzt.
        [XmlIgnore]
        public BuildingPartData BuildingPart { get; set; }

        /// <summary>
        /// Gets the trade.
        /// </summary>
        /// <value>The trade.</value>
        /// Wird beim Export gesetzt.
        [XmlIgnore]
        public TradeData Trade { get; set; }

        /// <summary>
        /// Gets the project.
        /// </summary>
        /// <value>The project.</value>
        /// Wird beim Export gesetzt.
        [XmlIgnore]
        public ProjectData Project => Installation?.Project;

        #endregion

        /// <summary>
        /// Gets or sets the device address.
        /// </summary>
        /// <value>The device address.</value>
        [XmlIgnore]
        public byte? DeviceAddress
        {
            // Unlike the Address setter, this setter skips the range and uniqueness checks and
            // never logs.
            get => _address;
            set
            {
                _address = value;
                ValidAddress = value != null;
            }
        }

        /// <summary>
        /// Gets the full address (composed of Area address, line address and device address).
        /// </summary>
        /// <value>The full address.</value>
        [XmlIgnore]
        public IndividualAddress? FullAddress =>
            Area != null && Line != null && _address.HasValue
            ? new IndividualAddress(Area.Address, Line.Address, _address.Value)
            : (IndividualAddress?)null;

        /// <summary>
        /// Gets the full address (composed of Area address, line address and device address).
        /// </summary>
        /// <value>The full address.</value>
        [XmlIgnore]
        public int FullAddressValue =>
            FullAddress != null
                ? FullAddress.Value.FullAddress
                : Line is { Area: { } }
                    ? Area.Address * 0x1000 + Line.Address*0x100
                    : -1;
            

        #endregion

        #region Xml Serialization

        /// <summary>
        /// Gets or sets the installed device instance ID.
        /// </summary>
        /// <value>The installed device instance ID.</value>
        [XmlIgnore]
        public string EtsDeviceIdentifier { get; set; }

        #endregion

        #region Deserialisation (for Import)

        internal void SetParentLineData(LineData lineData)
        {
            if (lineData == null)
            {
                throw new ArgumentNullException(nameof(lineData));
            }

            Line = lineData;
            // Keeps an existing topology; this requires lineData.Area to be non-null, or it throws
            // a NullReferenceException.
            Topology ??= lineData.Area.Topology;
        }

        internal void SetParentSegmentData(SegmentData segmentData)
        {
            if (segmentData == null)
            {
                throw new ArgumentNullException(nameof(segmentData));
            }

            Segment = segmentData;
            // The segment's line only fills gaps, so an already set line or topology wins over the
            // one derived from the segment.
            Line ??= segmentData.Line;
            Topology ??= segmentData.Line?.Area.Topology;
        }

        internal void SetParentTopologyData(TopologyData topologyData)
        {
            if (topologyData == null)
            {
                throw new ArgumentNullException(nameof(topologyData));
            }

            // Attaching directly to the topology detaches the device from any line and segment.
            Topology = topologyData;
            Line = null;
            Segment = null;
        }

        internal void SetSpace(BuildingPartData buildingPartData)
        {
            BuildingPart = buildingPartData;
        }

        internal void SetTrade(TradeData tradeData)
        {
            Trade = tradeData;
        }

        /// <summary>
        /// Clears line and segment but keeps Topology, BuildingPart and Trade.
        /// </summary>
        internal void UnsetParent()
        {
            Line = null;
            Segment = null;
        }

        #endregion

        #region Other

        [XmlIgnore]
        public string AddressString
        {
            get
            {
                if (ValidAddress)
                {
                    // Address goes through its getter, which can also set ValidAddress; for
                    // example 1.2.3, or ".." style gaps when area or line are missing.
                    return $"{Area?.Address}.{Line?.Address}.{Address}";
                }
                // With no valid address, the last part is shown as "-", e.g. "1.2.-"; "-.-.-" when
                // the line is unknown as well.
                return Line == null ? string.Format("-.-.-") : $"{Area?.Address}.{Line.Address}.-";
            }
        }

        [XmlIgnore]
        public string ProgrammingFlagsString
        {
            get
            {
                if (_programmingFlags == null)
                {
                    var stringBuilder = new StringBuilder();
                    AddFlagString(IndividualAddressLoaded, "Adr", ref stringBuilder);
                    AddFlagString(ApplicationProgramLoaded, "Prg", ref stringBuilder);
                    AddFlagString(ParametersLoaded, "Par", ref stringBuilder);
                    AddFlagString(CommunicationPartLoaded, "Grp", ref stringBuilder);
                    AddFlagString(MediumConfigLoaded, "Cfg", ref stringBuilder);

                    // Every flag adds a trailing slash, so the last one is trimmed; unknown flags
                    // leave empty slots, e.g. "Adr/-//Grp/" becomes "Adr/-//Grp".
                    _programmingFlags = stringBuilder.ToString().TrimEnd('/');
                }

                return _programmingFlags;
            }
        }

        private static void AddFlagString(bool? flag, String v, ref StringBuilder stringBuilder)
        {
            if (flag != null)
            {
                // A known false flag shows as "-", while an unknown flag adds nothing but the
                // separator.
                stringBuilder.Append((bool)flag ? v : "-");
            }
            stringBuilder.Append('/');
        }

        internal void AddComObjectInstanceRefData(ComObjectInstanceData comObjectInstanceData)
        {
            if (comObjectInstanceData == null)
            {
                throw new ArgumentNullException(nameof(comObjectInstanceData));
            }

            // Adding an item that is already present is a no-op, so its parent is not reassigned
            // and no duplicate is stored.
            if (!ComObjectInstances.Contains(comObjectInstanceData))
            {
                comObjectInstanceData.SetParentData(this);
                ComObjectInstancesForSerialization.Add(comObjectInstanceData);
            }
        }

        internal void AddParameterInstanceRefData(ParameterInstanceData parameterInstanceData)
        {
            if (parameterInstanceData == null)
            {
                throw new ArgumentNullException(nameof(parameterInstanceData));
            }

            if (!ParameterInstances.Contains(parameterInstanceData))
            {
                parameterInstanceData.SetParentData(this);
                ParameterInstancesForSerialization.Add(parameterInstanceData);
            }
        }

        internal void AddModuleInstanceData(ModuleInstanceData moduleInstanceData)
        {
            if (moduleInstanceData == null)
            {
                throw new ArgumentNullException(nameof(moduleInstanceData));
            }

            if (!ModuleInstances.Contains(moduleInstanceData))
            {
                moduleInstanceData.SetParentData(this);
                ModuleInstancesForSerialization.Add(moduleInstanceData);
            }
        }

        /// <summary>
        /// Removes the specified module instance.
        /// </summary>
        /// <param name="moduleInstance">The module instance.</param>
        /// <returns><see langword="bool"/> indicating success.</returns>
        public bool RemoveModuleInstance(ModuleInstanceData moduleInstance)
        {
            if (ModuleInstancesForSerialization.Remove(moduleInstance))
            {
                // The parent link is cleared only when the item was actually in the list.
                moduleInstance.UnsetParentDevice();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Finds the module instance.
        /// </summary>
        /// <param name="id">The device identifier.</param>
        /// <returns>ModuleInstanceData.</returns>
        public ModuleInstanceData FindModuleInstance(string id)
        {
            // Returns null when nothing matches; if ids repeat, the first in list order wins.
            return ModuleInstances.FirstOrDefault(m => m.Id == id);
        }

        public string FormatIndividualAddress()
        {
            // Pads area and line to two digits, e.g. "01.02.---" when the device address is
            // missing.
            return Line == null
                ? "--.--.---"
                : FullAddress == null
                    ? $"{Area?.Address:D2}.{Line.Address:D2}.---"
                    : $"{FullAddress.Value}";
        }

        #endregion

        #region ILogEntry Members

        [XmlIgnore]
        internal Func<IEtsObject> EtsObject { get; set; }

        private List<InfoLog> _infoLogs;

        internal List<InfoLog> InfoLogList
        {
            get
            {
                if (_infoLogs == null)
                {
                    _infoLogs = new List<InfoLog>();
                }

                // Module logs not yet in the list are appended, so repeated reads add no duplicates.
                if (_moduleInstances != null)
                {
                    foreach (ModuleInstanceData moduleDataInfoLog in _moduleInstances)
                    {
                        _infoLogs.AddRange(moduleDataInfoLog.InfoLogList.Except(_infoLogs).ToList());
                    }
                }

                return _infoLogs;
            }
        }

        internal void Log(LogSeverity logSeverity, string text)
        {
            InfoLogList.Add(new InfoLog(logSeverity, text));
        }

        internal void LogFormat(LogSeverity logSeverity, string format, params object[] args)
        {
            Log(logSeverity, string.Format(format, args));
        }

        #endregion

        #region Serialization

        internal void AfterDeserialize(DeserializationContext context, TopologyData topology, LineData line,
            SegmentData segment = null)
        {
            // Fix empty strings by setting them to null
            if (Id == "") { Id = null; }
            if (Name == "") { Name = null; }
            if (Description == "") { Description = null; }
            if (Comment == "") { Comment = null; }
            if (InstallationHints == "") { InstallationHints = null; }
            if (Hardware2ProgramRefId == "") { Hardware2ProgramRefId = null; }
            if (ProductName == "") { ProductName = null; }
            if (OrderNumber == "") { OrderNumber = null; }
            if (SerialNumber == "") { SerialNumber = null; }

            // Topology is always overwritten, but a null line keeps the current Line; a segment
            // overrides the line passed in with its own.
            Topology = topology;

            if (line != null)
            {
                Line = line;
            }

            if (segment != null)
            {
                Segment = segment;
                Line = segment.Line;
            }

            // A template reference that cannot be resolved is left without its TemplateDeviceData
            // and is not logged.
            if (
                TemplateDeviceRefData != null &&
                !string.IsNullOrEmpty(TemplateDeviceRefData.RefId) &&
                context.DeviceTemplates.TryGetValue(TemplateDeviceRefData.RefId, out var templateDeviceData))
            {
                TemplateDeviceRefData.TemplateDeviceData = templateDeviceData;
            }

            // The lists are only walked if they were created, so devices without these children do
            // not allocate empty lists.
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

            if (_moduleInstances != null)
            {
                foreach (ModuleInstanceData moduleDataRef in ModuleInstances)
                {
                    moduleDataRef.AfterDeserialize(context, this);
                }
            }

            IpConfig?.AfterDeserialize(context, this);

            // Registering last means child resolution has finished first; since Id is never null
            // here after the setter, the guard is always passed.
            if (Id != null)
            {
                try
                {
                    // Dictionary.Add throws ArgumentException on a duplicate key; the first device
                    // keeps the id and the later one is only logged as a warning.
                    context.Devices.Add(Id, this);
                }
                catch (ArgumentException)
                {
                    context.Project.Log(
                        LogSeverity.Warning, 
                        string.Format(Resources.InfoLog_IdNotUnique, Id),
                        null
                        );
                }
            }
        }

        #endregion
    }
}
