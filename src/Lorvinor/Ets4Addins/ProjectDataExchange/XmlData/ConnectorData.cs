namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
	using System.ComponentModel;
	using System.Xml.Serialization;

	/// <summary>
	/// Link from a communication object to a group address; Send and Receive give the XML element
	/// name and direction.
	/// </summary>
	public abstract class ConnectorData
	{
		private ComObjectInstanceData _comObjectInstanceData;

		/// <summary>
		/// Wert, der  die Referenz der Gruppenadresse beschreibt
		/// </summary>
		[XmlAttribute(AttributeName = "GroupAddressRefId")]
		public string GroupAddressRefId { get; set; }

		/// <summary>
		/// Wert, der  die Acknowledge beschreibt
		/// </summary>
		[XmlAttribute(AttributeName = "Acknowledge")]
		[DefaultValue(false)]
		public bool Acknowledge { get; set; }

		/// <summary>
		/// Wert, der  die Gruppenadresse beschreibt
		/// </summary>
		[XmlIgnore]
		public GroupAddressData GroupAddressData { get; private set; }

		internal void SetParentData(ComObjectInstanceData comObjectInstanceData)
		{
			if (comObjectInstanceData == null)
			{
				throw new System.ArgumentNullException(nameof(comObjectInstanceData));
			}

			_comObjectInstanceData = comObjectInstanceData;
		}


		#region Deserialization support

		internal void AfterDeserialize(DeserializationContext context, ComObjectInstanceData comObjectInstanceData)
		{
			_comObjectInstanceData = comObjectInstanceData;

			// connect the communication objects with the group address instances
			if (GroupAddressRefId != null && context.GroupAddresses.TryGetValue(GroupAddressRefId, out GroupAddressData groupAddressData))
			{
				GroupAddressData = groupAddressData;
			}
		}

		#endregion
	}
}
