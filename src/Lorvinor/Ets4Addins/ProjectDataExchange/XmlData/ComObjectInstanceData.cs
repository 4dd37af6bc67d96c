namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Linq;
	using System.Xml.Serialization;

	using Knx.Ets.Common.Types.Enumerations;

	/// <summary>
	/// Communication object instance
	/// </summary>
	[DebuggerDisplay("{Number} {Text} ({Id})")]
	public class ComObjectInstanceData
	{
		private List<ConnectorData> _connectors;
		private string _id;
		private string _idAttribute;

		public ComObjectInstanceData()
		{

		}

		/// <summary>
		/// Wert, der  die ID beschreibt
		/// </summary>
		[XmlIgnore]
		public string Id
		{
			get
			{
				return _id;
			}
			// Keeps the XML Id with a "DO-" prefix, e.g. "42" is written as "DO-42"; a value
			// already starting with "DO-" or an empty value leaves IdAttribute unchanged.
			set
			{
				_id = value;
				if (!string.IsNullOrEmpty(value) && !value.StartsWith("DO-"))
				{
					_idAttribute = "DO-" + value;
				}
			}
		}

		/// <summary>
		/// Wert, der  die Referenz  auf das ComObject beschreibt
		/// </summary>
		[XmlAttribute]
		public string ComObjectRefId { get; set; }

		/// <summary>
		/// Wert, der  die Nummer beschreibt
		/// </summary>
		[XmlAttribute]
		public uint Number { get; set; }

		/// <summary>
		/// Wert, der das Attribut Id beschreibt
		/// </summary>
		[XmlAttribute(AttributeName = "Id")]
		public string IdAttribute
		{
			get
			{
				return _idAttribute;
			}
			set
			{
				_idAttribute = value;
				// A "DO-" prefix is stripped, so "DO-42" gives Id "42"; other text becomes Id as it is.
				if (!string.IsNullOrEmpty(_idAttribute) && _idAttribute.StartsWith("DO-"))
				{
					_id = _idAttribute.Substring(3);
				}
				else
				{
					_id = value;
				}
			}
		}

		/// <summary>
		/// Wert, der  den ChannelNamen beschreibt
		/// </summary>
		[XmlAttribute(AttributeName = "ChannelName")]
		public string ChannelName { get; set; }

		/// <summary>
		/// Wert, der  die Roles beschreibt
		/// </summary>
		[XmlAttribute(AttributeName = "Roles")]
		public string Roles { get; set; }

		/// <summary>
		/// Wert, der  der Text beschreibt
		/// </summary>
		[XmlAttribute]
		public string Text { get; set; }

		/// <summary>
		/// Wert, der  der Funktionstext beschreibt
		/// </summary>
		[XmlAttribute(AttributeName = "FunctionText")]
		public string FunctionText { get; set; }

		/// <summary>
		/// Gets or sets the priority of this object instance
		/// </summary>
		[XmlAttribute(AttributeName = "Priority")]
		public Priority PriorityForSerialization { get; set; }

		/// <summary>
		/// Indicates whether the <seealso cref="PriorityForSerialization"/> has to be serialized.
		/// </summary>
		[XmlIgnore]
		public bool PriorityForSerializationSpecified { get; set; }

		/// <summary>
		/// Gets or sets the priority of this object instance
		/// </summary>
		[XmlIgnore]
		public Priority? Priority
		{
			get
			{
				// Priority is absent unless the Specified flag is set, so an unset priority is not
				// written and a missing attribute reads back as null.
				return PriorityForSerializationSpecified ? PriorityForSerialization : (Priority?)null;
			}
			set
			{
				// Setting null clears the Specified flag but keeps the previous
				// PriorityForSerialization value.
				PriorityForSerializationSpecified = value.HasValue;
				if (value.HasValue)
				{
					PriorityForSerialization = value.Value;
				}
			}
		}

		/// <summary>
		/// Wert, der  das ReadFlag beschreibt
		/// </summary>
		[XmlAttribute(AttributeName = "ReadFlag")]
		public string ReadFlagForSerialization
		{
			get
			{
				// Null flags give a null string, so XmlSerializer omits the attribute; true and
				// false become "Enabled" and "Disabled".
				return new Flag(ReadFlag).ToString();
			}
			set
			{
				ReadFlag = new Flag(value).Item;
			}
		}

		/// <summary>
		/// Wert, der  das ReadFlag beschreibt
		/// </summary>
		[XmlIgnore]
		public bool? ReadFlag { get; set; }

		/// <summary>
		/// Wert, der  das WriteFlag beschreibt
		/// </summary>
		[XmlAttribute(AttributeName = "WriteFlag")]
		public string WriteFlagForSerialization
		{
			get
			{
				return new Flag(WriteFlag).ToString();
			}
			set
			{
				WriteFlag = new Flag(value).Item;
			}
		}

		/// <summary>
		/// Wert, der  das WriteFlag beschreibt
		/// </summary>
		[XmlIgnore]
		public bool? WriteFlag { get; set; }

		/// <summary>
		/// Wert, der  das ReadOnInitFlag beschreibt
		/// </summary>
		[XmlAttribute(AttributeName = "ReadOnInitFlag")]
		public string ReadOnInitFlagForSerialization
		{
			get
			{
				return new Flag(ReadOnInitFlag).ToString();
			}
			set
			{
				ReadOnInitFlag = new Flag(value).Item;
			}
		}

		/// <summary>
		/// Wert, der  das ReadOnInitFlag beschreibt
		/// </summary>
		[XmlIgnore]
		public bool? ReadOnInitFlag { get; set; }

		/// <summary>
		/// Wert, der  das TransmitFlag beschreibt
		/// </summary>
		[XmlAttribute(AttributeName = "TransmitFlag")]
		public string TransmitFlagForSerialization
		{
			get
			{
				return new Flag(TransmitFlag).ToString();
			}
			set
			{
				TransmitFlag = new Flag(value).Item;
			}
		}

		/// <summary>
		/// Wert, der  das TransmitFlag beschreibt
		/// </summary>
		[XmlIgnore]
		public bool? TransmitFlag { get; set; }

		/// <summary>
		/// Wert, der  das CommunicationFlag beschreibt
		/// </summary>
		[XmlAttribute(AttributeName = "CommunicationFlag")]
		public string CommunicationFlagForSerialization
		{
			get
			{
				return new Flag(CommunicationFlag).ToString();
			}
			set
			{
				CommunicationFlag = new Flag(value).Item;
			}
		}

		/// <summary>
		/// Wert, der  das CommunicationFlag beschreibt
		/// </summary>
		[XmlIgnore]
		public bool? CommunicationFlag { get; set; }

		/// <summary>
		/// Wert, der  das UpdateFlag beschreibt
		/// </summary>
		[XmlAttribute(AttributeName = "UpdateFlag")]
		public string UpdateFlagForSerialization
		{
			get
			{
				return new Flag(UpdateFlag).ToString();
			}
			set
			{
				UpdateFlag = new Flag(value).Item;
			}
		}

		/// <summary>
		/// Wert, der  das UpdateFlag beschreibt
		/// </summary>
		[XmlIgnore]
		public bool? UpdateFlag { get; set; }

		/// <summary>
		/// Wert, der den Datapointtyp beschreibt
		/// </summary>
		[XmlAttribute(AttributeName = "DatapointType")]
		public string DatapointType { get; set; }

		#region Length

		/// <summary>
		/// Wert, der  die Beschreibung beschreibt
		/// </summary>
		[XmlAttribute(AttributeName = "Description")]
		public string Description { get; set; }

		/// <summary>
		/// Wert, der  die Länge in Bits beschreibt
		/// </summary>
		[XmlAttribute]
		public string LengthInBits
		{
			get
			{
				return Conversions.FormatSizeInBit(SizeInBit);
			}
			set
			{
				SizeInBit = Conversions.ParseSizeInBit(value);
			}
		}

		/// <summary>
		/// LengthInBits is read but never written; output uses the Size attribute, and both map to
		/// SizeInBit.
		/// </summary>
		public bool ShouldSerializeLengthInBits()
		{
			return false;
		}

		/// <summary>
		/// Wert, der  die Länge in Bits beschreibt
		/// </summary>
		[XmlAttribute]
		public string Size
		{
			get
			{
				return Conversions.FormatSizeInBit(SizeInBit);
			}
			set
			{
				SizeInBit = Conversions.ParseSizeInBit(value);
			}
		}

		/// <summary>
		/// Wert, der  die Länge in Bits beschreibt
		/// </summary>
		[XmlIgnore]
		public int SizeInBit { get; set; }

		#endregion

		#region connectors

		/// <summary>
		/// Wert, der  die Konnektorbeschreibt
		/// </summary>
		[XmlArray("Connectors", Namespace = "http://www.vendor.example/dds2ets/0/1", IsNullable = false)]
		[XmlArrayItem(typeof(Send))]
		[XmlArrayItem(typeof(Receive))]
		public List<ConnectorData> ConnectorsForSerialization => _connectors ?? (_connectors = new List<ConnectorData>());

		/// <summary>
		/// Indicates whether the collection of Connectors has to be serialized.
		/// </summary>
		public bool ShouldSerializeConnectorsForSerialization()
		{
			// Suppresses an empty Connectors element; checking the field avoids creating the list
			// just to test it.
			return _connectors != null && _connectors.Any();
		}

		/// <summary>
		/// All connectors of this object instance
		/// </summary>
		[XmlIgnore]
		public IReadOnlyCollection<ConnectorData> Connectors => ConnectorsForSerialization;

		/// <summary>
		/// Adds a connector to this object instance.
		/// </summary>
		/// <exception cref="ArgumentNullException"><paramref name="connectorData"/> is <c>null</c></exception>
		internal void AddConnector(ConnectorData connectorData)
		{
			if (connectorData == null)
			{
				throw new System.ArgumentNullException(nameof(connectorData));
			}

			// The same connector instance is added and parented only once.
			if (!Connectors.Contains(connectorData))
			{
				connectorData.SetParentData(this);
				ConnectorsForSerialization.Add(connectorData);
			}
		}

		#endregion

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

		[XmlIgnore]
		internal DeviceInstanceData Device { get; private set; }

		[XmlIgnore]
		internal ModuleInstanceData ModuleInstance { get; private set; }

		#region Flag


		/// <summary>
		/// Helper class to get tri-state flags from XML
		/// </summary>
		public class Flag
		{
			public Flag()
				: this((bool?)null)
			{
			}

			public Flag(bool? item)
			{
				_item = item;
			}

			/// <summary>
			/// Constructor for serialization of nullable boolean values
			/// </summary>
			public Flag(string item)
			{
				// Any non-null text other than "Enabled" or "true" (case-insensitive) reads as
				// false, including an empty string.
				this._item = item == null ? (bool?)null : string.Equals(item, "Enabled", System.StringComparison.InvariantCultureIgnoreCase) ||
						string.Equals(item, "true", System.StringComparison.InvariantCultureIgnoreCase);
			}

			/// <summary>
			/// Returns the string representation of this object.
			/// </summary>
			public override string ToString()
			{
				return _item == null
					? null
					: _item.Value
						? "Enabled"
						: "Disabled";
			}

			public bool? Item
			{
				get
				{
					return _item;
				}
				set
				{
					_item = value;
				}
			}

			private bool? _item;
		}

		#endregion

		#region Deserialization support

		internal void AfterDeserialize(DeserializationContext context, DeviceInstanceData device)
		{
			Device = device;
			foreach (var connectorData in _connectors ?? new List<ConnectorData>())
			{
				connectorData.AfterDeserialize(context, this);
			}
		}

		internal void AfterDeserialize(DeserializationContext context, ModuleInstanceData moduleInstance)
		{
			ModuleInstance = moduleInstance;
			// A communication object under a module still reports the module's device as its
			// Device.
			Device = moduleInstance.DeviceInstance;
			foreach (var connectorData in _connectors ?? new List<ConnectorData>())
			{
				connectorData.AfterDeserialize(context, this);
			}
		}

		#endregion
	}
}
