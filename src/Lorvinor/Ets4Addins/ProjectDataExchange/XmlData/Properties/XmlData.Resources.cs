/*
 * Forwards validation and log message texts from the converter project's resource class under this
 * namespace, so the data classes can use them as Resources without referencing that project's
 * namespace.
 */
namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData.Properties
{
    internal class Resources
    {
        public static string ValidationError_LineAddressRange => global::ProjectDataExchangeConverter.Properties.Resources.ValidationError_LineAddressRange;

        public static string ValidationError_LineAddressUnique => global::ProjectDataExchangeConverter.Properties.Resources.ValidationError_LineAddressUnique;

        /// <summary>
        /// SegmentData.Number throws with this text when a value above 127 is set.
        /// </summary>
        public static string ValidationError_SegmentNumberRange => global::ProjectDataExchangeConverter.Properties.Resources.ValidationError_SegmentNumberRange;

        /// <summary>
        /// Used when the parent line already holds a segment with the requested number.
        /// </summary>
        public static string ValidationError_SegmentNumberUnique => global::ProjectDataExchangeConverter.Properties.Resources.ValidationError_SegmentNumberUnique;

        /// <summary>
        /// Thrown for a PL segment inside a line when the domain address is 0 or above 255.
        /// </summary>
        public static string ValidationError_DomainAddressRange => global::ProjectDataExchangeConverter.Properties.Resources.ValidationError_DomainAddressRange;

        public static string ValidationError_DeviceAddressRange => global::ProjectDataExchangeConverter.Properties.Resources.ValidationError_DeviceAddressRange;

        public static string ValidationError_DeviceAddressUnique => global::ProjectDataExchangeConverter.Properties.Resources.ValidationError_DeviceAddressUnique;

        public static string Device_UnassigedDeviceWithoutAddress => global::ProjectDataExchangeConverter.Properties.Resources.Device_UnassigedDeviceWithoutAddress;

        public static string ValidationError_AreaAddressRange => global::ProjectDataExchangeConverter.Properties.Resources.ValidationError_AreaAddressRange;

        public static string ValidationError_AreaAddressUnique => global::ProjectDataExchangeConverter.Properties.Resources.ValidationError_AreaAddressUnique;

        /// <summary>
        /// A format string whose {0} receives the duplicate template Id; TemplateDeviceData logs it
        /// as a warning instead of failing.
        /// </summary>
        public static string InfoLog_IdNotUnique => global::ProjectDataExchangeConverter.Properties.Resources.InfoLog_IdNotUnique;
    }
}
