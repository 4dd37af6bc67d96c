using System.Xml.Serialization;

namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
	/// <summary>
	/// Reference to a group set in a <see cref="BuildingFunctionData"/>
	/// </summary>
	public sealed class GroupAddressRefData
	{
		/// <summary>
		/// Parent building function this reference belongs to.
		/// </summary>
		private BuildingFunctionData _buildingFunctionData;

		/// <summary>
		/// Sets parent data
		/// </summary>
		/// <param name="buildingFunctionData"></param>
		internal void SetParentData(BuildingFunctionData buildingFunctionData)
		{
			if (buildingFunctionData == null)
				throw new System.ArgumentNullException(nameof(buildingFunctionData));
			_buildingFunctionData = buildingFunctionData;
		}

		/// <summary>
		/// Gets or sets the id of <see cref="GroupAddressData"/> it references
		/// </summary>
		[XmlAttribute]
		public string RefId { get; set; }

		/// <summary>
		/// Gets or sets the id of this group address reference. This initial value for this is the overlaid BuildingFunction reference.
		/// </summary>
		[XmlAttribute]
		public string Id { get; set; }

		/// <summary>
		/// Gets or sets the name.
		/// This initial value for this is the name of the referenced GroupAddresses
		/// </summary>
		[XmlAttribute]
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets the role.
		/// This initial value for this is the overlaid BuildingFunction reference (e.g Status, LightSwitch, LightActuator)
		/// </summary>
		[XmlAttribute]
		public string Role { get; set; }

		/// <summary>
		/// Gets or sets the puid.
		/// This is used to specify referenced ProductVariant
		/// The variant is only then used, if device has no parental link
		/// </summary>
		[XmlAttribute]
		public string Puid { get; set; }

		/// <summary>Gets the group address</summary>
		[XmlIgnore]
		public GroupAddressData GroupAddressData { get; private set; }

		/// <summary>
		/// Called by the parental <see cref="BuildingFunctionData"/> after deserialization
		/// </summary>
		internal void AfterDeserialize(DeserializationContext context, BuildingFunctionData buildingFunctionData)
		{
			// The lookup below only succeeds if the group addresses were registered in the context
			// first, so references must be resolved after the group addresses have been
			// deserialized.
			_buildingFunctionData = buildingFunctionData;
			// A missing or unknown RefId leaves GroupAddressData null rather than failing.
			if(RefId != null && context.GroupAddresses.TryGetValue(RefId, out var groupAddressData))
			{
				this.GroupAddressData = groupAddressData;
			}
		}
	}
}
