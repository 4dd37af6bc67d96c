using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

using Lorvinor.EtsApps.AppFramework.Model;

using Knx.Ets.Common.Types.Enumerations;

namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
	/// <summary>
	/// Wraps <see cref="Knx.Ets.Project.Installation"/> for easier serialization/deserialization
	/// </summary>
	public sealed class InstallationData
	{
		/// <summary>
		/// Empty constructor for serialization 
		/// </summary>
		public InstallationData()
		{
			// All ones is the BCUKey default; with the DefaultValue attribute below, XmlSerializer
			// leaves it out when writing.
			this.BCUKey = 0xFFFFFFFF;
			this.CompletionStatus = CompletionStatus.Undefined;
		}

		#region --- serialization ---

		/// <summary>Gets or sets the topologie</summary>
		[XmlElement("Topology", Namespace = "http://www.dds2ets.example/dds2ets/0/1")]
		public TopologyData TopologyData
		{
			get => _topologyData;
			set
			{
				_topologyData = value;
				// Throws NullReferenceException if null is assigned, and re-parents whatever
				// topology is assigned.
				_topologyData.SetParentData(this);
			}
		}
		private TopologyData _topologyData = new TopologyData();


		/// <summary>Gets or sets the encryption key for Bcu communication</summary>
		[XmlAttribute("BCUKey")]
		[System.ComponentModel.DefaultValue(4294967295)]
		public uint BCUKey { get; set; }

		/// <summary>Gets or sets the IP Routing Multicast Address</summary>
		[XmlAttribute("IPRoutingMulticastAddress")]
		public string IPRoutingMulticastAddress { get; set; }

		/// <summary>Gets or sets the name</summary>
		[XmlAttribute("Name")]
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets the Completion status (score) of this installation
		/// </summary>
		[XmlAttribute(AttributeName = "CompletionStatus")]
		[System.ComponentModel.DefaultValue(CompletionStatus.Undefined)]
		public CompletionStatus CompletionStatus { get; set; }
		#endregion --- serialization ---

		//===============================================================

		#region --- non-serialization ---

		/// <summary>
		/// Gets the parent project
		/// </summary>
		[XmlIgnore]
		public ProjectData Project { get; private set; }

		/// <summary>
		/// Gets or sets the ETS id of this installation (e.g. "00-1").
		/// Setting it also derives <see cref="InstallationId"/> from it (without the project id prefix).
		/// </summary>
		[XmlIgnore]
		public string Id
		{
			get => _id;
			set
			{
				_id = value;
				//calculate my installationId
				try
				{
					if (!string.IsNullOrEmpty(_id))
					{
						// Example: project Id "P-0A" and _id "P-0A-1" give InstallationId 1.
						// Without a project, InstallationId is reset to 0.
						if (!string.IsNullOrEmpty(this.Project?.ProjectInformation?.Id))		//is linked to project id
						{
							var InstallationId = _id.Replace(Project.ProjectInformation.Id + "-", "");		//Object's Ets-Id without any othe characters (e.g. project-Id)
                            _installationId = Convert.ToUInt16(InstallationId);
						}
						else	//standalone
							_installationId = 0;
					}
					else
						_installationId = 0;
				}
				catch (Exception ex)
				{
					// Any parse failure is logged and results in 0 instead of propagating.
					ProjectDataExchangeApp.Logger.ErrorFormat("Error during setting Id {0}: cannot convert into InstallationId, Error: {1}", _id, ex.Message);
					_installationId = 0;
				}
			}
		}
		private string _id;

		/// <summary>
		/// Gets or sets the  local Id of the Installation (not the same as used by this.Id, means Ets-Id) within the project
		/// </summary>
		[XmlAttribute("InstallationId")]
		[System.ComponentModel.DefaultValue(0)]
		public ushort InstallationId
		{
			get => _installationId;
			set
			{
				_installationId = value;
				try
				{
					// update Ets-Id for this object
					if (!string.IsNullOrEmpty(Project?.ProjectInformation?.Id))
					{
						// The reverse of the Id setter: InstallationId 1 in project "P-0A" gives
						// Id "P-0A-1". The XML carries only InstallationId, so Id is rebuilt from
						// it.
						_id = string.Format("{0}-{1}", Project.ProjectInformation.Id, _installationId);     //Format: ProjectId-InstallationId
					}
                    else
					    _id = string.Format("{0}", _installationId);
				}
				catch (Exception ex)
				{
					ProjectDataExchangeApp.Logger.ErrorFormat("Error during setting Id {0}: cannot convert into InstallationId, Error: {1}", _id, ex.Message);
					_id = null;
				}
			}
		}
		private ushort _installationId;
		#endregion --- non-serialization ---

		#region --- serialization ---
		/// <summary>
		/// The building parts of this topology
		/// </summary>
		[XmlArray("Buildings", IsNullable = false), XmlArrayItem("BuildingPart")]
		public List<BuildingPartData> BuildingPartsForSerialization => _buildingParts ?? (_buildingParts = new List<BuildingPartData>());
		/// <summary>
		/// Gets the building parts within this installation
		/// </summary>
		[XmlIgnore()]
		public IReadOnlyCollection<BuildingPartData> BuildingParts => this.BuildingPartsForSerialization;
		private List<BuildingPartData> _buildingParts;

		/// <summary>
		/// Adds a building part to this installation
		/// </summary>
		/// <param name="buildingPartData"></param>
		internal void AddSpace(BuildingPartData buildingPartData)
		{
			if (buildingPartData == null) throw new ArgumentNullException(nameof(buildingPartData));
			// Adding the same part twice is ignored; a new part gets this installation as its
			// parent and no parent part.
			if (!(this.BuildingParts.Contains(buildingPartData)))
			{
				buildingPartData.SetParentData(this, null);
				this.BuildingPartsForSerialization.Add(buildingPartData);
			}
		}

		/// <summary>
		/// The trades of this topology
		/// </summary>
		[XmlArray("Trades", IsNullable = false), XmlArrayItem("Trade")]
		public List<TradeData> TradesForSerialization => _trades ?? (_trades = new List<TradeData>());
		/// <summary>
		/// Gets the trades within this installation
		/// </summary>
		[XmlIgnore()]
		public IReadOnlyCollection<TradeData> Trades => this.TradesForSerialization;
		private List<TradeData> _trades;

		/// <summary>
		/// Adds a trade to this installation
		/// </summary>
		/// <param name="tradeData"></param>
		internal void AddTrade(TradeData tradeData)
		{
			if (tradeData == null) throw new ArgumentNullException(nameof(tradeData));
			if (!(this.Trades.Contains(tradeData)))
			{
				tradeData.SetParentData(this, null);
				this.TradesForSerialization.Add(tradeData);
			}
		}
		#endregion --- serialization ---

		#region --- non-serialization ---
		/// <summary>
		/// The group addresses of this installation
		/// </summary>
		[XmlArray("GroupAddresses", IsNullable = false), XmlArrayItem("GroupAddress")]
		public List<GroupAddressData> GroupAddressesForSerialization => _groupAddresses ?? (_groupAddresses = new List<GroupAddressData>());
		private List<GroupAddressData> _groupAddresses;
		/// <summary>
		/// Gets the GroupAddresses within this installation
		/// </summary>
		[XmlIgnore()]
		public IReadOnlyCollection<GroupAddressData> GroupAddresses => this.GroupAddressesForSerialization;

		/// <summary>
		/// Adds a group address to this installation
		/// </summary>
		/// <param name="groupAddressData"></param>
		internal void AddGroupAddress(GroupAddressData groupAddressData)
		{
			if (groupAddressData == null) throw new ArgumentNullException(nameof(groupAddressData));
			if (!(this.GroupAddresses.Contains(groupAddressData)))
			{
				groupAddressData.SetParentData(this);
				this.GroupAddressesForSerialization.Add(groupAddressData);
				if (groupAddressData.Id != null)
					_idToGroupAddress?.Add(groupAddressData.Id, groupAddressData);
			}
		}

		/// <summary>
		/// Gets the <see cref="GroupAddressData"/> by id (id originally created in xml from ets doc)
		/// </summary>
		public GroupAddressData GetGroupAddressById(string id)
		{
			if (_groupAddresses == null)
				return null;

			// The index is built lazily on the first lookup; ToDictionary throws if two addresses
			// share an Id. Addresses added to the list directly afterwards are not indexed.
			if (_idToGroupAddress == null)
				_idToGroupAddress = _groupAddresses.Where(g => g.Id != null).ToDictionary(g => g.Id);

			// A null id throws ArgumentNullException from the dictionary.
			if (!_idToGroupAddress.TryGetValue(id, out var result))
				return null;

			return result;
		}
		private Dictionary<string, GroupAddressData> _idToGroupAddress;


		/// <summary>
		/// Gets the <see cref="DeviceInstanceData"/> by id (id originally created in xml from ets doc)
		/// </summary>
		public DeviceInstanceData GetDeviceById(string id)
		{
			if (string.IsNullOrEmpty(id))
				return null;

			if (!this.TopologyData.AllDevices.Any())
				return null;

			// The device index is built once and never refreshed, so devices added afterwards
			// cannot be found here.
			if (_idToDeviceData == null)
				_idToDeviceData = this.TopologyData.AllDevices.Where(d => d.Id != null).ToDictionary(d => d.Id);

			if (!_idToDeviceData.TryGetValue(id, out var result))
				return null;

			return result;
		}

		/// <summary>
		/// Dictionary from device id to device data (is initially filled in <see cref="GetDeviceById"/>)
		/// </summary>
		private Dictionary<string, DeviceInstanceData> _idToDeviceData;

		/// <summary>
		/// ShouldSerialize suppresses the element when there are no ranges, so the IsNullable
		/// setting does not produce an empty element.
		/// </summary>
		[XmlArray("GroupRanges", IsNullable = true), XmlArrayItem("GroupRange")]
		public List<GroupRangeData> GroupRangesForSerialization => _groupRanges ?? (_groupRanges = new List<GroupRangeData>());
		public bool ShouldSerializeGroupRangesForSerialization() => _groupRanges != null && _groupRanges.Any();

		/// <summary>
		/// The group ranges.
		/// </summary>
		[XmlIgnore()]
		public IReadOnlyCollection<GroupRangeData> GroupRanges => this.GroupRangesForSerialization;
		private List<GroupRangeData> _groupRanges;

		/// <summary>
		/// Adds a group range to this installation
		/// </summary>
		/// <param name="groupRangeData"></param>
		internal void AddGroupRange(GroupRangeData groupRangeData)
		{
			if (groupRangeData == null) throw new ArgumentNullException(nameof(groupRangeData));
			if (!(this.GroupRanges.Contains(groupRangeData)))
			{
				groupRangeData.SetParentData(this, null);
				this.GroupRangesForSerialization.Add(groupRangeData);
			}
		}

		#region -- descendents --

		/// <summary>
		/// Lazy pre-order traversal: each item is yielded before its descendants.
		/// </summary>
		private static IEnumerable<T> GetRecursive<T>(IEnumerable<T> collection, Func<T, IEnumerable<T>> descend)
		{
			foreach (var item in collection)
			{
				yield return item;
				foreach (var descendent in GetRecursive(descend(item), descend))
					yield return descendent;
			}
		}

		/// <summary>
		/// Gets all descendent BuildingParts (recursive) of this installation
		/// </summary>
		[XmlIgnore]
		public IEnumerable<BuildingPartData> AllDescendentBuildingParts => GetRecursive(this.BuildingParts, s => s.BuildingParts);

		/// <summary>
		/// Gets all descendent GroupRanges (recursive) of this installation
		/// </summary>
		[XmlIgnore]
		public IEnumerable<GroupRangeData> AllDescendentGroupRanges => GetRecursive(this.GroupRanges, s => s.GroupRanges);
		#endregion

		// to be executed after deserialization or manual creation to clean up EgineeringTool-specific things
		internal void AfterDeserialize(DeserializationContext context, ProjectData project)
		{
			//apply guards to properties that require a minimum of information
			if (Id == "")
				Id = null;
			if (Name == "")
				Name = null;

			this.Project = project;
			// The Id is rebuilt now that the project is linked, e.g. InstallationId 1 gives "P-0A-1".
			this.InstallationId = this.InstallationId;

			//  iterate over members, groups & ranges first (serialization order)
			if (_groupRanges != null)
			{
				foreach (var item in GroupRanges)
				{
					item.AfterDeserialize(context, this, null);
				}
			}

			if (_groupAddresses != null)
			{
				foreach (var item in GroupAddresses)
				{
					item.AfterDeserialize(context, this);
				}
			}

			this.TopologyData.AfterDeserialize(context, this);

			if (_buildingParts != null)
			{
				foreach (var item in BuildingParts)
				{
					item.AfterDeserialize(context, this, null);
				}
			}

			if (_trades != null)
			{
				foreach (var item in Trades)
				{
					item.AfterDeserialize(context, this, null);
				}
			}
		}

		// to be executed after deserialization or manual creation to set properties, that are not in the xml structure
		internal void SetParentData(ProjectData project)
		{
			// Unlike AfterDeserialize, this only relinks parents and does not clean up or register
			// anything.
			this.Project = project;
			//  iterate over members, groups & ranges first (serialization order)
			if(_groupRanges != null)
			{
				foreach (var item in GroupRanges)
				{
					item.SetParentData(this, null);
				}
			}
			if(_groupAddresses != null)
			{
				foreach (var item in GroupAddresses)
				{
					item.SetParentData(this);
				}
			}

			this.TopologyData.SetParentData(this);
			if (_buildingParts != null)
			{
				foreach (var item in BuildingParts)
				{
					item.SetParentData(this, null);
				}
			}
			if(_trades != null)
			{
				foreach (var item in Trades)
				{
					item.SetParentData(this, null);
				}
			}
		}

		#endregion --- non-serialization ---
	}
}
