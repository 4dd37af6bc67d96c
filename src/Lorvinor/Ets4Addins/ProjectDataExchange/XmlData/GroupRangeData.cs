using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Serialization;

using Lorvinor.EtsApps.AppFramework.Model;

using Knx.Ets.Common.Types.Enumerations;

namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
	/// <summary>
	/// Wraps <see cref="Knx.Ets.Project.GroupRange"/> for easier serialization/deserialization
	/// </summary>
	[DebuggerDisplay("{Address} {Name} ({Id})")]
	public sealed class GroupRangeData
	{
		#region -- serialization ---

		/// <summary>Gets or sets the Unique ID</summary>
		[XmlAttribute]
		public string Id { get; set; }

		/// <summary>Gets or sets the name</summary>
		[XmlAttribute]
		public string Name { get; set; }

		/// <summary>Gets or sets the Address</summary>
		/// HINT: This is only required for serialization/deserialization and used to create/specify <see cref="RangeStart"/> and <see cref="RangeEnd"/>
		[XmlAttribute]
		public string Address { get; set; }

		/// <summary>Gets or sets the range start</summary>
		[XmlAttribute]
		public ushort RangeStart { get; set; }

		/// <summary>Gets or sets the range end</summary>
		[XmlAttribute]
		public ushort RangeEnd { get; set; }

		/// <summary>Gets or sets the comment</summary>
		[XmlAttribute]
		public string Comment { get; set; }

		/// <summary>Gets or sets the description</summary>
		[XmlAttribute]
		public string Description { get; set; }

		/// <summary>
		/// Nullable attribute pattern: Unfiltered is null when the attribute is absent, and the
		/// Specified flag controls whether it is written.
		/// </summary>
		[XmlAttribute(AttributeName = "Unfiltered")]
		public bool UnfilteredForSerialization { get; set; }
		[XmlIgnore]
		public bool UnfilteredForSerializationSpecified { get; set; }
		[XmlIgnore]
		public bool? Unfiltered
		{
			get => UnfilteredForSerializationSpecified ? (bool?)UnfilteredForSerialization : null;
			set
			{
				UnfilteredForSerializationSpecified = value.HasValue;
				if (value.HasValue)
					UnfilteredForSerialization = value.Value;
			}
		}

		#endregion --- serialization ---

		//===============================================================

		#region --- non-serialization ---

		/// <summary>
		/// Gets or sets the parent installation this range belongs to
		/// </summary>
		[XmlIgnore]
		public InstallationData InstallationData { get; private set; }

		// to be executed after deserialization or manual creation to clean up EgineeringTool-specific things
		internal void SetParentData(InstallationData installationData, GroupRangeData parentGroupRangeData)
		{
			// Sets the parents on this range and, recursively, on all child ranges; a null parent
			// range marks a top-level range.
			if (installationData == null)
				throw new ArgumentNullException(nameof(installationData));
			this.InstallationData = installationData;
			this.ParentGroupRangeData = parentGroupRangeData;
			// Checking the backing field avoids creating an empty child list just to walk it.
			if(_groupRanges != null)
			{
				foreach (var item in this.GroupRanges)
				{
					item.SetParentData(installationData, this);
				}
			}
		}

		/// <summary>Gets the child group ranges</summary>
		/// <remarks>ETS technology</remarks>
		[XmlElement("GroupRange", Namespace = "http://www.dds2ets.example/dds2ets/0/1")]
		public List<GroupRangeData> GroupRangesForSerialization => _groupRanges ?? (_groupRanges = new List<GroupRangeData>());
		/// <summary>
		/// Child GroupRanges
		/// </summary>
		private List<GroupRangeData> _groupRanges;
		/// <summary>
		/// The group ranges.
		/// </summary>
		[XmlIgnore()]
		public IReadOnlyCollection<GroupRangeData> GroupRanges => this.GroupRangesForSerialization;

		/// <summary>
		/// Adds a group range to me
		/// </summary>
		/// <param name="groupRangeData"></param>
		internal void AddGroupRange(GroupRangeData groupRangeData)
		{
			// A range already in the list is neither re-parented nor added twice.
			if (groupRangeData == null) throw new ArgumentNullException(nameof(groupRangeData));
			if (!this.GroupRanges.Contains(groupRangeData))
			{
				groupRangeData.SetParentData(this.InstallationData, this);
				this.GroupRangesForSerialization.Add(groupRangeData);
			}
		}

		/// <summary>
		/// Gets all descendent group ranges of this group range (is recursive)
		/// </summary>
		[XmlIgnore]
		public IEnumerable<GroupRangeData> AllDescendentGroupRangeData
		{
			// A new list is built on each access, depth first with each child before its own
			// descendants.
			get
			{
				List<GroupRangeData> result = new List<GroupRangeData>();
				foreach (var item in this.GroupRanges)
				{
					result.Add(item);
					result.AddRange(item.AllDescendentGroupRangeData);
				}
				return result;
			}
		}

		/// <summary>Gets or sets the parent group range</summary>
		[XmlIgnore]
		public GroupRangeData ParentGroupRangeData { get; private set; }

		/// <summary>
		/// Gets or sets the identifier of the group range in ETS
		/// </summary>
		[XmlIgnore]
		public string EtsGroupRangeIdentifier { get; set; }
		/// <summary>
		/// Gets or sets the ets object reference (delegate for getting it)
		/// </summary>
		[XmlIgnore]
		internal Func<IEtsObject> EtsObject { get; set; }

		/// <summary>
		/// Gets s the flag, that is this is a main group (range)
		/// </summary>
		[XmlIgnore]
		internal bool IsMainGroup => ((RangeStart & ~1 & 2047) == 0) && (RangeEnd == (RangeStart & ~1) + 2047);

		/// <summary>
		/// Gets s the flag, that is this is a middle group (range)
		/// </summary>
		[XmlIgnore]
		internal bool IsMiddleGroup => ((RangeStart & ~1 & 255) == 0) && (RangeEnd == (RangeStart & ~1) + 255);

		/// <summary>
		/// Main and middle groups are shown in slash notation; anything else falls back to the
		/// numeric start and end.
		/// </summary>
		internal string Format(GroupAddressStyle groupAddressStyle)
		{
			switch (groupAddressStyle)
			{
				// In two-level style only main groups have a short form.
				case GroupAddressStyle.TwoLevel when IsMainGroup:
					return $"{RangeStart >> 11}";

				case GroupAddressStyle.ThreeLevel:
					if (IsMainGroup)
						return $"{RangeStart >> 11}";
					if (IsMiddleGroup)
						return $"{RangeStart >> 11}/{(RangeStart & ~1 & 1792) >> 8}";
					break;
			}
			return $"{RangeStart} - {RangeEnd}"; // Ranged!
		}

		// to be executed after deserialization or manual creation to clean up EgineeringTool-specific things
		internal void AfterDeserialize(DeserializationContext context, InstallationData installation, GroupRangeData parent)
		{
			//apply guards to properties that require a minimum of information
			if (Id == "")
				Id = null;
			if (Name == "")
				Name = null;
			if (Description == "")
				Description = null;
			if (Comment == "")
				Comment = null;

			this.InstallationData = installation;
			this.ParentGroupRangeData = parent;

			//create corresponding group addresses
			if (!string.IsNullOrEmpty(this.Address))
			{
				// Convert.ToUInt16 throws on text that is not a number or is out of range, and the
				// exception is not caught here.
				ushort iAddress = Convert.ToUInt16(this.Address);
				// Derives missing bounds from Address: at top level Address is the main group
				// (start = Address * 2048), and one level down it is the middle group ORed into
				// the parent's start (Address * 256), without the 1 that a start of 0 was moved
				// to. Deeper ranges are left unchanged.
				if (this.RangeStart == 0)
				{
					if (this.ParentGroupRangeData == null)
						this.RangeStart = (ushort)(iAddress << 11);
					else if (this.ParentGroupRangeData.ParentGroupRangeData == null)
						this.RangeStart = (ushort)((this.ParentGroupRangeData.RangeStart & ~1) | (iAddress << 8));
				}
				// Example: top-level Address 3 gives 6144 to 8191; as a child of that range,
				// Address 2 gives 6656 to 6911.
				if (this.RangeEnd == 0)
				{
					if (this.ParentGroupRangeData == null)
						this.RangeEnd = (ushort)(this.RangeStart + 2047);
					else if (this.ParentGroupRangeData.ParentGroupRangeData == null)
						this.RangeEnd = (ushort)(this.RangeStart + 255);
				}
				// range (0-0) is not valid
				if (this.RangeStart == 0) this.RangeStart++;
			}
			// The parent's bounds are derived before the children are visited, because children
			// read ParentGroupRangeData.RangeStart.
			if(_groupRanges != null)
			{
				foreach (var item in GroupRanges)
				{
					item.AfterDeserialize(context, installation, this);
				}
			}
		}

		#endregion --- non-serialization ---


	}
}
