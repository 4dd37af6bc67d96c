using System;
using System.Diagnostics;
using System.Xml.Serialization;

using Lorvinor.EtsApps.AppFramework.Model;

using Knx.Ets.Common.Types.Enumerations;

namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
	/// <summary>
	/// Wraps <see cref="Knx.Ets.Project.GroupAddress"/> for easier serialization/deserialization
	/// </summary>
	[DebuggerDisplay("{AddressString} {Name} ({Id})")]
	public sealed class GroupAddressData
	{
		#region --- serialization ---

		/// <summary>
		/// Initializes a new instance of the <see cref="GroupAddressData"/> class.
		/// Needed for serialization/deserialization
		/// </summary>
		public GroupAddressData()
			: this(1)
		{ }

		/// <summary>
		/// Initializes a new instance of the <see cref="GroupAddressData"/> class.
		/// </summary>
		/// <param name="address"></param>
		public GroupAddressData(ushort address)
		{
			// The parameterless constructor delegates here with 1, so a deserialized element that
			// lacks the Address attribute keeps address 1 rather than 0.
			this.Address = address;
		}

		/// <summary>
		/// Gets or sets the UID.
		/// This is required to use inside AppXml as reference, e.g. Building Function Reference needs an Id that can be used inside the Group Address References
		/// In ETS a Group Address has no UID and the identification has to be done by Address
		/// </summary>
		[XmlAttribute]
		public string Id { get; set; }

		/// <summary>
		/// Gets or sets the address.
		/// </summary>
		[XmlAttribute(AttributeName = "Address")]
		public ushort Address { get; set; }

		/// <summary>
		/// Gets or sets the type of the datapoint.
		/// </summary>
		[XmlAttribute(AttributeName = "DatapointType")]
		public string DatapointType { get; set; }

		/// <summary>Gets or sets the sizeInBit</summary>
		[XmlAttribute(AttributeName = "Size")]
		public string Size
		{
			// The XML carries the size as text; SizeInBit is the value code works with, and this
			// pair converts between the two forms on each read and write.
			get => Conversions.FormatSizeInBit(SizeInBit);
			set => SizeInBit = Conversions.ParseSizeInBit(value);
		}

		/// <summary>Gets or sets the size in Bit</summary>
		[XmlIgnore]
		public int SizeInBit { get; set; }

		/// <summary>Gets or sets the name</summary>
		[XmlAttribute]
		public string Name { get; set; }

		/// <summary>Gets or sets the comment</summary>
		[XmlAttribute]
		public string Comment { get; set; }

		/// <summary>Gets or sets the description</summary>
		[XmlAttribute]
		public string Description { get; set; }

		/// <summary>
		/// XmlSerializer cannot write a nullable attribute directly, so the bool plus its Specified
		/// companion stand in for it; when the companion is false the attribute is left out.
		/// </summary>
		[XmlAttribute(AttributeName = "Unfiltered")]
		public bool UnfilteredForSerialization { get; set; }

		/// <summary>
		/// XmlSerializer's FieldNameSpecified convention: it sets this when the attribute is read
		/// and consults it before writing.
		/// </summary>
		[XmlIgnore]
		public bool UnfilteredForSerializationSpecified { get; set; }

		[XmlIgnore]
		public bool? Unfiltered
		{
			// Null means the attribute is absent, which is distinct from an explicit false.
			get => UnfilteredForSerializationSpecified ? (bool?)UnfilteredForSerialization : null;
			set
			{
				// Setting null only clears the flag and leaves the stored bool as it was; the
				// getter still reports null.
				UnfilteredForSerializationSpecified = value.HasValue;
				if (value.HasValue)
					UnfilteredForSerialization = value.Value;
			}
		}

		/// <summary>
		/// Same nullable attribute pattern as Unfiltered.
		/// </summary>
		[XmlAttribute(AttributeName = "Central")]
		public bool CentralForSerialization { get; set; }

		[XmlIgnore]
		public bool CentralForSerializationSpecified { get; set; }

		[XmlIgnore]
		public bool? Central
		{
			get => CentralForSerializationSpecified ? (bool?)CentralForSerialization : null;
			set
			{
				CentralForSerializationSpecified = value.HasValue;
				if (value.HasValue)
					CentralForSerialization = value.Value;
			}
		}

		/// <summary>
		/// Same nullable attribute pattern as Unfiltered.
		/// </summary>
		[XmlAttribute(AttributeName = "Global")]
		public bool GlobalForSerialization { get; set; }

		[XmlIgnore]
		public bool GlobalForSerializationSpecified { get; set; }

		[XmlIgnore]
		public bool? Global
		{
			get => GlobalForSerializationSpecified ? (bool?)GlobalForSerialization : null;
			set
			{
				GlobalForSerializationSpecified = value.HasValue;
				if (value.HasValue)
					GlobalForSerialization = value.Value;
			}
		}

		#endregion --- serialization ---

		//===============================================================

		#region --- non-serialization ---

		/// <summary>
		/// Gets or sets the parent installation this group belongs to
		/// </summary>
		[XmlIgnore]
		public InstallationData Installation { get; private set; }

		// to be executed after deserialization or manual creation to set properties, that are not in the xml structure
		internal void SetParentData(InstallationData installation)
		{
			if (installation == null)
				throw new ArgumentNullException(nameof(installation));
			this.Installation = installation;
		}

		/// <summary>
		/// Formatting depends only on Address and the style passed in, so it also works before a
		/// parent installation has been set.
		/// </summary>
		internal string Format(GroupAddressStyle groupAddressStyle, bool withLeadingZeroes = false) => Conversions.FormatGroupAddress(Address, groupAddressStyle, withLeadingZeroes);
		/// <summary>
		/// Without a linked installation, project or project information, the address is shown in
		/// three-level style.
		/// </summary>
		[XmlIgnore]
		public string AddressString => this.Format((Installation?.Project?.ProjectInformation?.GroupAddressStyle).GetValueOrDefault(GroupAddressStyle.ThreeLevel));

		/// <summary>
		/// Gets or sets the identifier of the group address in ETS
		/// </summary>
		[XmlIgnore]
		public string EtsGroupAddressIdentifier { get; set; }

		/// <summary>
		/// Gets or sets the ETS object representation reference (delegate for getting it).
		/// </summary>
		[XmlIgnore]
		internal Func<IEtsObject> EtsObject { get; set; }

		// to be executed after deserialization or manual creation to clean up EgineeringTool-specific things
		internal void AfterDeserialize(DeserializationContext context, InstallationData installation)
		{
			//apply guards to properties that require a minimum of information
			if (Id == "")
				Id = null;
			// Empty attributes are turned into null so that later code only has to test for null.
			if (Name == "")
				Name = null;
			if (Description == "")
				Description = null;
			if (Comment == "")
				Comment = null;
			if (DatapointType == "")
				DatapointType = null;
			// The parent is assigned directly here, without the null check that SetParentData
			// makes.
			this.Installation = installation;
			// add entry to context if we need a reverse lookup (for building functions)
			if (Id != null)
			{
				try
				{
					// Dictionary.Add throws on a duplicate key; in that case the first address
					// with the Id stays registered and the duplicate is only logged.
					context.GroupAddresses.Add(Id, this);
				}
				catch (ArgumentException)
				{
					context.Project.Log(LogSeverity.Warning, string.Format(Properties.Resources.InfoLog_IdNotUnique, Id), null);
				}
			}
		}
		#endregion --- non-serialization ---
	}
}
