/*
 * Holds lookup tables shared across one deserialization pass, tied to the project it was built
 * for.
 */
namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
	using System.Collections.Generic;

	internal class DeserializationContext
	{
		public readonly Dictionary<string, DeviceInstanceData> Devices = new Dictionary<string, DeviceInstanceData>();

		/// <summary>
		/// Connectors look up their GroupAddressRefId here; a missing key leaves their
		/// GroupAddressData null.
		/// </summary>
		public readonly Dictionary<string, GroupAddressData> GroupAddresses = new Dictionary<string, GroupAddressData>();
		public Dictionary<string, TemplateDeviceData> DeviceTemplates = new Dictionary<string, TemplateDeviceData>();

		public DeserializationContext(ProjectData project)
		{
			Project = project;
		}

		public ProjectData Project { get; }
	}
}
