/*
 * Holds the flags that choose which parts of a project an export leaves out, and writes them as
 * XML attributes. Each Exclude flag drops one section, and ExcludeInstallation is derived from ten
 * of them rather than stored. Static presets build ready-made flag sets, and Clone copies every
 * settable flag into a new object.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace Lorvinor.Ets4Addins.ProjectDataExchange
{
    /// <summary>
    /// The object only holds mutable flags and checks nothing, so any combination of values is
    /// accepted.
    /// </summary>
    public class ExportOptions
    {
        /// <summary>
        /// Because the property is expression-bodied, each read builds a new instance, so a caller
        /// can change it without affecting other callers. It carries the constructor's values:
        /// parameters, product data list and id mapping are excluded, and everything else is
        /// included.
        /// </summary>
        public static ExportOptions Default => new ExportOptions();

        /// <summary>
        /// Keeps only project information and the product data list. All ten installation flags are
        /// true, so ExcludeInstallation is true for this preset. A new object is built on each
        /// read.
        /// </summary>
        public static ExportOptions OnlyProductData => new ExportOptions
        {
            ExcludeBuildings = true,
            ExcludeComObjects = true,
            ExcludeDevices = true,
            ExcludeFunctions = true,
            ExcludeGroupAddresses = true,
            ExcludeParameters = true,
            ExcludeProjectInformation = false,
            ExcludeTrades = true,
            ExcludeGroupRanges = true,
            ExcludeTemplates = true,
            ExcludeUnconnectedComObjects = true,
            ExcludeIdMapping = true,
            ExcludeProductDataList = false,
            ExportEtsSelectionOnly = false
        };

        /// <summary>
        /// Keeps buildings, devices and templates and drops everything else, including project
        /// information and the product data list. Because buildings are kept, ExcludeInstallation
        /// is false here.
        /// </summary>
        public static ExportOptions DdsCad => new ExportOptions
        {
            ExcludeBuildings = false,
            ExcludeComObjects = true,
            ExcludeDevices = false,
            ExcludeFunctions = true,
            ExcludeGroupAddresses = true,
            ExcludeParameters = true,
            ExcludeProjectInformation = true,
            ExcludeTrades = true,
            ExcludeGroupRanges = true,
            ExcludeTemplates = false,
            ExcludeUnconnectedComObjects = true,
            ExcludeIdMapping = true,
            ExcludeProductDataList = true,
            ExportEtsSelectionOnly = false
        };

        /// <summary>
        /// The initial values here must match the DefaultValue attributes, since serializers may
        /// omit values equal to those defaults.
        /// </summary>
        public ExportOptions()
        {
            // These three match the DefaultValue(true) on their properties. Every flag not set
            // here keeps the bool default false, which matches its DefaultValue(false).
            ExcludeParameters = true;
            ExcludeProductDataList = true;
            ExcludeIdMapping = true;
            ExportEtsSelectionOnly = false;
        }

        /// <summary>
        /// Creates a non-deep clone of this options object.
        /// </summary>
        public ExportOptions Clone()
        {
            // Every property is a bool, so copying each of the fourteen settable flags gives a
            // fully independent object. ExcludeInstallation needs no copy because it is computed
            // from the copied flags.
            return new ExportOptions
            {
                ExcludeProjectInformation = this.ExcludeProjectInformation,
                ExcludeBuildings = this.ExcludeBuildings,
                ExcludeFunctions = this.ExcludeFunctions,
                ExcludeTrades = this.ExcludeTrades,
                ExcludeGroupRanges = this.ExcludeGroupRanges,
                ExcludeGroupAddresses = this.ExcludeGroupAddresses,
                ExcludeDevices = this.ExcludeDevices,
                ExcludeParameters = this.ExcludeParameters,
                ExcludeComObjects = this.ExcludeComObjects,
                ExcludeUnconnectedComObjects = this.ExcludeUnconnectedComObjects,
                ExcludeTemplates = this.ExcludeTemplates,
                ExcludeIdMapping = this.ExcludeIdMapping,
                ExcludeProductDataList = this.ExcludeProductDataList,
                ExportEtsSelectionOnly = this.ExportEtsSelectionOnly
            };
        }

        /// <summary>
        /// Excludes the project information.
        /// </summary>
        [DefaultValue(false), XmlAttribute]
        public bool ExcludeProjectInformation { get; set; }

        /// <summary>
        /// Excludes the building hierarchy.
        /// </summary>
        [DefaultValue(false), XmlAttribute]
        public bool ExcludeBuildings { get; set; }

        /// <summary>
        /// Excludes functions.
        /// </summary>
        [DefaultValue(false), XmlAttribute]
        public bool ExcludeFunctions { get; set; }

        /// <summary>
        /// Excludes trades.
        /// </summary>
        [DefaultValue(false), XmlAttribute]
        public bool ExcludeTrades { get; set; }

        /// <summary>
        /// Excludes group ranges.
        /// </summary>
        [DefaultValue(false), XmlAttribute]
        public bool ExcludeGroupRanges { get; set; }

        /// <summary>
        /// Excludes group addresses.
        /// </summary>
        [DefaultValue(false), XmlAttribute]
        public bool ExcludeGroupAddresses { get; set; }

        /// <summary>
        /// Excludes devices.
        /// </summary>
        [DefaultValue(false), XmlAttribute]
        public bool ExcludeDevices { get; set; }

        /// <summary>
        /// Excludes device parameters.
        /// </summary>
        [DefaultValue(true), XmlAttribute]
        public bool ExcludeParameters { get; set; }

        /// <summary>
        /// Excludes communication objects.
        /// </summary>
        [DefaultValue(false), XmlAttribute]
        public bool ExcludeComObjects { get; set; }

        /// <summary>
        /// Excludes unconnected communication objects.
        /// </summary>
        [DefaultValue(false), XmlAttribute]
        public bool ExcludeUnconnectedComObjects { get; set; }

        /// <summary>
        /// Excludes templates.
        /// </summary>
        [DefaultValue(false), XmlAttribute]
        public bool ExcludeTemplates { get; set; }

        /// <summary>
        /// Excludes the id mapping structure.
        /// </summary>
        [DefaultValue(true), XmlAttribute]
        public bool ExcludeIdMapping { get; set; }

        /// <summary>
        /// Excludes the product data list.
        /// </summary>
        [DefaultValue(true), XmlAttribute]
        public bool ExcludeProductDataList { get; set; }

        /// <summary>
        /// True only when all ten installation flags are set; project information, id mapping,
        /// product data list and the selection flag do not count. It has no setter, so
        /// XmlSerializer, which handles only public read/write properties, does not write it. With
        /// the constructor's values it is false, because ExcludeParameters is the only one of the
        /// ten that is true.
        /// </summary>
        public bool ExcludeInstallation => ExcludeBuildings && ExcludeTrades && ExcludeComObjects && ExcludeDevices &&
                                           ExcludeFunctions && ExcludeGroupAddresses && ExcludeGroupRanges &&
                                           ExcludeParameters && ExcludeTemplates && ExcludeUnconnectedComObjects;

        /// <summary>
        /// Export only those values selected in ETS.
        /// </summary>
        [DefaultValue(false), XmlAttribute]
        public bool ExportEtsSelectionOnly { get; set; }
    }
}
