/*
 * Holds the switches that steer a project import: which kinds of data to leave out, whether to add
 * new items or update existing ones and which of their fields, how incoming items are matched to
 * existing ones, and how device programming flags are treated. Every switch is a bool written as
 * an XML attribute whose [DefaultValue] equals the value a new instance starts with, so an
 * attribute left out of the XML reads back as the value it was written with. The two static
 * presets build a fresh instance on each read, Clone copies every switch and Equals compares every
 * switch, so a new switch must be added to the constructor, Clone and Equals alike.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace Lorvinor.Ets4Addins.ProjectDataExchange
{
    public class ImportOptions
    {
        /// <summary>
        /// Returns a new instance on every read, so a caller can change the result without touching
        /// the options of any other caller.
        /// </summary>
        public static ImportOptions Default => new ImportOptions();

        /// <summary>
        /// A second preset, also built fresh on every read. It imports buildings and devices but
        /// excludes com objects, functions, group addresses, parameters, project information and
        /// trades. It updates texts of existing items but not their addresses, completion status,
        /// device names or project name, and matches items by internal or external id but not by
        /// properties. The initializer runs after the constructor, so ReplaceAssociations and
        /// ImportWarningForSetDeviceProgrammingFlags, which it does not set, keep their starting
        /// values false and true.
        /// </summary>
        public static ImportOptions DdsCad => new ImportOptions
        {
            UpdateExistingAddresses = false,
            UpdateDeviceName = false,
            UpdateProjectName = false,
            AddNew = true,
            ExcludeBuildings = false,
            ExcludeComObjects = true,
            ExcludeDevices = false,
            ExcludeFunctions = true,
            ExcludeGroupAddresses = true,
            ExcludeParameters = true,
            ExcludeProjectInformation = true,
            ExcludeTrades = true,
            UpdateExisting = true,
            UpdateExistingCompletionStatus = false,
            UpdateExistingTexts = true,
            IdentifyByInternalId = true,
            IdentifyByExternalId = true,
            IdentifyByProperties = false,
            RememberId = true,
            ResetDeviceProgrammingFlags = false,
            SetDeviceProgrammingFlags = false
        };

        /// <summary>
        /// Gives each switch its starting value to match its [DefaultValue]. The Exclude switches
        /// other than ExcludeProjectInformation, and ReplaceAssociations, are not assigned and
        /// start as false, which is also their declared default. If a value here and its attribute
        /// disagreed, a value equal to the attribute would be dropped on writing and read back as
        /// the constructor's value.
        /// </summary>
        public ImportOptions()
        {
            ExcludeProjectInformation = false;
            AddNew = true;
            UpdateExisting = true;
            RememberId = true;
            UpdateExistingTexts = true;
            UpdateExistingCompletionStatus = true;
            UpdateExistingAddresses = true;
            UpdateDeviceName = true;
            UpdateProjectName = false;
            IdentifyByInternalId = true;
            IdentifyByExternalId = true;
            IdentifyByProperties = true;
            ResetDeviceProgrammingFlags = false;
            SetDeviceProgrammingFlags = false;
            ImportWarningForSetDeviceProgrammingFlags = true;
        }

        /// <summary>
        /// Each [DefaultValue] below must stay equal to the starting value the constructor gives
        /// the same property.
        /// </summary>
        [DefaultValue(false)]
        [XmlAttribute]
        public bool ExcludeProjectInformation { get; set; }
        [DefaultValue(false)]
        [XmlAttribute]
        public bool ExcludeBuildings { get; set; }
        [DefaultValue(false)]
        [XmlAttribute]
        public bool ExcludeFunctions { get; set; }
        [DefaultValue(false)]
        [XmlAttribute]
        public bool ExcludeTrades { get; set; }
        [DefaultValue(false)]
        [XmlAttribute]
        public bool ExcludeGroupAddresses { get; set; }
        [DefaultValue(false)]
        [XmlAttribute]
        public bool ExcludeDevices { get; set; }
        [DefaultValue(false)]
        [XmlAttribute]
        public bool ExcludeParameters { get; set; }
        [DefaultValue(false)]
        [XmlAttribute]
        public bool ExcludeComObjects { get; set; }
        [DefaultValue(false)]
        [XmlAttribute]
        public bool ReplaceAssociations { get; set; }
        [DefaultValue(true)]
        [XmlAttribute]
        public bool AddNew { get; set; }
        [DefaultValue(true)]
        [XmlAttribute]
        public bool IdentifyByInternalId { get; set; }
        [DefaultValue(true)]
        [XmlAttribute]
        public bool IdentifyByExternalId { get; set; }
        [DefaultValue(true)]
        [XmlAttribute]
        public bool IdentifyByProperties { get; set; }
        [DefaultValue(true)]
        [XmlAttribute]
        public bool UpdateExisting { get; set; }
        [DefaultValue(true)]
        [XmlAttribute]
        public bool RememberId { get; set; }
        [DefaultValue(true)]
        [XmlAttribute]
        public bool UpdateExistingTexts { get; set; }
        [DefaultValue(true)]
        [XmlAttribute]
        public bool UpdateExistingCompletionStatus { get; set; }
        [DefaultValue(true)]
        [XmlAttribute]
        public bool UpdateExistingAddresses { get; set; }
        [DefaultValue(true)]
        [XmlAttribute]
        public bool UpdateDeviceName { get; set; }
        [DefaultValue(false)]
        [XmlAttribute]
        public bool UpdateProjectName { get; set; }
        [DefaultValue(false)]
        [XmlAttribute]
        public bool ResetDeviceProgrammingFlags { get; set; }
        [DefaultValue(false)]
        [XmlAttribute]
        public bool SetDeviceProgrammingFlags { get; set; }
        [DefaultValue(true)]
        [XmlAttribute]
        public bool ImportWarningForSetDeviceProgrammingFlags { get; set; }

        /// <summary>
        /// Copies all 23 switches one by one. Each is a bool, so the copy shares nothing with the
        /// source, and changing the copy leaves this instance as it was.
        /// </summary>
        public ImportOptions Clone()
        {
            return new ImportOptions
            {
                ExcludeProjectInformation = ExcludeProjectInformation,
                ExcludeBuildings = ExcludeBuildings,
                ExcludeFunctions = ExcludeFunctions,
                ExcludeTrades = ExcludeTrades,
                ExcludeGroupAddresses = ExcludeGroupAddresses,
                ExcludeDevices = ExcludeDevices,
                ExcludeParameters = ExcludeParameters,
                ExcludeComObjects = ExcludeComObjects,
                ReplaceAssociations = ReplaceAssociations,
                AddNew = AddNew,
                UpdateExisting = UpdateExisting,
                RememberId = RememberId,
                UpdateExistingTexts = UpdateExistingTexts,
                UpdateExistingCompletionStatus = UpdateExistingCompletionStatus,
                UpdateExistingAddresses = UpdateExistingAddresses,
                UpdateDeviceName = UpdateDeviceName,
                UpdateProjectName = UpdateProjectName,
                IdentifyByInternalId = IdentifyByInternalId,
                IdentifyByExternalId = IdentifyByExternalId,
                IdentifyByProperties = IdentifyByProperties,
                ResetDeviceProgrammingFlags = ResetDeviceProgrammingFlags,
                SetDeviceProgrammingFlags = SetDeviceProgrammingFlags,
                ImportWarningForSetDeviceProgrammingFlags = ImportWarningForSetDeviceProgrammingFlags
            };
        }

        /// <summary>
        /// Compares all 23 switches one by one and returns false at the first mismatch. other must
        /// not be null, because its properties are read without a check.
        /// </summary>
        public bool Equals(ImportOptions other)
        {
            if (other.ExcludeProjectInformation != ExcludeProjectInformation) return false;
            if (other.ExcludeBuildings != ExcludeBuildings) return false;
            if (other.ExcludeFunctions != ExcludeFunctions) return false;
            if (other.ExcludeTrades != ExcludeTrades) return false;
            if (other.ExcludeGroupAddresses != ExcludeGroupAddresses) return false;
            if (other.ExcludeDevices != ExcludeDevices) return false;
            if (other.ExcludeParameters != ExcludeParameters) return false;
            if (other.ExcludeComObjects != ExcludeComObjects) return false;
            if (other.ReplaceAssociations != ReplaceAssociations) return false;
            if (other.AddNew != AddNew) return false;
            if (other.UpdateExisting != UpdateExisting) return false;
            if (other.RememberId != RememberId) return false;
            if (other.UpdateExistingTexts != UpdateExistingTexts) return false;
            if (other.UpdateExistingCompletionStatus != UpdateExistingCompletionStatus) return false;
            if (other.UpdateExistingAddresses != UpdateExistingAddresses) return false;
            if (other.UpdateDeviceName != UpdateDeviceName) return false;
            if (other.UpdateProjectName != UpdateProjectName) return false;
            if (other.IdentifyByInternalId != IdentifyByInternalId) return false;
            if (other.IdentifyByExternalId != IdentifyByExternalId) return false;
            if (other.IdentifyByProperties != IdentifyByProperties) return false;
            if (other.ResetDeviceProgrammingFlags != ResetDeviceProgrammingFlags) return false;
            if (other.SetDeviceProgrammingFlags != SetDeviceProgrammingFlags) return false;
            if (other.ImportWarningForSetDeviceProgrammingFlags != ImportWarningForSetDeviceProgrammingFlags) return false;
            // Reached only when every switch matched.
            return true;
        }
    }
}
