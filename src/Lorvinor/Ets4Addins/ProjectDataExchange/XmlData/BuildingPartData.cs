namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Linq;
	using System.Text;
	using System.Xml.Serialization;

	using Lorvinor.EtsApps.AppFramework.Model;

	using Knx.Ets.Common.Types.Enumerations;

	/// <summary>
	/// Beschreibung eines Gebäudeteils
	/// </summary>
	[DebuggerDisplay("{Type} {Name} ({Id})")]
	public sealed class BuildingPartData
	{
		/// <summary>
		/// Wert, der das Attribut Id beschreibt
		/// </summary>
		[XmlAttribute(AttributeName = "Id")]
		public string Id { get; set; }

		/// <summary>
		/// Wert, der das Attribut Name beschreibt
		/// </summary>
		[XmlAttribute(AttributeName = "Name")]
		public string Name { get; set; }

		/// <summary>
		/// Optionaler Kommentar für einen Gebäudeteil
		/// </summary>
		[XmlAttribute(AttributeName = "Comment")]
		public string Comment { get; set; }

		/// <summary>
		/// Wert, der das Attribut Description beschreibt
		/// </summary>
		[XmlAttribute(AttributeName = "Description")]
		public string Description { get; set; }

		/// <summary>
		/// Wert, der das Attribut Usage beschreibt
		/// </summary>
		[XmlAttribute(AttributeName = "Usage")]
		public string Usage { get; set; }

		/// <summary>
		/// Wert, der das Attribut CompletionStatus beschreibt
		/// </summary>
		[XmlAttribute(AttributeName = "CompletionStatus")]
		[DefaultValue(CompletionStatus.Undefined)]
		public CompletionStatus CompletionStatus { get; set; }

		/// <summary>
		/// Type of building part
		/// </summary>
		[XmlAttribute]
		public BuildingPartType Type { get; set; }

		/// <summary>
		/// The number of the building part, e.g. for a floor
		/// </summary>
		[XmlAttribute]
		public string Number { get; set; }

		/// <summary>
		/// Gets the corresponding project data
		/// </summary>
		[XmlIgnore]
		public InstallationData InstallationData { get; private set; }

		/// <summary>
		/// Gets the parent <see href="BuildingPartData"/> if there is one
		/// </summary>
		[XmlIgnore]
		public BuildingPartData ParentBuildingPartData { get; private set; }

		/// <summary>
		/// Wires this part and its whole subtree to the installation, recursing into child parts
		/// with this as their parent; a null parent marks a top-level part. Device instance refs
		/// are not visited here.
		/// </summary>
		internal void SetParentData(InstallationData installation, BuildingPartData parent)
		{
			if (installation == null)
			{
				throw new ArgumentNullException(nameof(installation));
			}

			InstallationData = installation;
			ParentBuildingPartData = parent;

			// The backing field may still be null when nothing was added or deserialized, so an
			// empty list stands in to avoid creating the serialized list.
			foreach (var buildingPartData in _buildingParts ?? new List<BuildingPartData>())
			{
				buildingPartData.SetParentData(installation, this);
			}

			foreach (var functionData in _buildingFunctions ?? new List<BuildingFunctionData>())
			{
				functionData.SetParentData(this);
			}
		}

		#region BuildingParts

		private List<BuildingPartData> _buildingParts;

		/// <summary>
		/// Wert, der  die Gebäudeteile beschreibt
		/// </summary>
		[XmlElement("BuildingPart", Namespace = "http://www.vendor.example/dds2ets/0/1")]
		public List<BuildingPartData> BuildingPartsForSerialization => _buildingParts ?? (_buildingParts = new List<BuildingPartData>());

		/// <summary>
		/// List of child building parts in this building part.
		/// </summary>
		[XmlIgnore]
		public IReadOnlyCollection<BuildingPartData> BuildingParts => BuildingPartsForSerialization;

		/// <summary>
		/// Adds child space to this building part.
		/// </summary>
		/// <exception cref="ArgumentNullException"><paramref name="buildingPartData"/> is <c>null</c></exception>
		internal void AddSpace(BuildingPartData buildingPartData)
		{
			if (buildingPartData == null)
			{
				throw new ArgumentNullException(nameof(buildingPartData));
			}

			// Adding the same instance twice is a no-op, so a part never appears twice under one
			// parent.
			if (!BuildingParts.Contains(buildingPartData))
			{
				// A part not yet attached to an installation cannot hand one down; the child is
				// wired later when SetParentData runs on this part.
				if (InstallationData != null)
				{
					buildingPartData.SetParentData(InstallationData, this);
				}

				BuildingPartsForSerialization.Add(buildingPartData);
			}
		}

		#endregion

		#region Device instances

		private List<DeviceInstanceRefData> _deviceInstanceRefs;

		/// <summary>
		/// Wert, der  die DeviceInstances beschreibt
		/// </summary>
		[XmlElement("DeviceInstanceRef", Namespace = "http://www.vendor.example/dds2ets/0/1")]
		public List<DeviceInstanceRefData> DeviceInstanceRefsForSerialization => _deviceInstanceRefs ?? (_deviceInstanceRefs = new List<DeviceInstanceRefData>());

		/// <summary>
		/// All device instances in this building part
		/// </summary>
		[XmlIgnore]
		public IReadOnlyCollection<DeviceInstanceRefData> DeviceInstanceRefs => DeviceInstanceRefsForSerialization;

		/// <summary>
		/// Adds an device instance to this building part.
		/// </summary>
		/// <exception cref="ArgumentNullException"><paramref name="deviceInstanceRefData"/> is <c>null</c></exception>
		internal void AddDeviceInstanceRef(DeviceInstanceRefData deviceInstanceRefData)
		{
			if (deviceInstanceRefData == null)
			{
				throw new ArgumentNullException(nameof(deviceInstanceRefData));
			}

			// Duplicate adds are ignored by reference, so the parent is set only on the first add.
			if (!DeviceInstanceRefs.Contains(deviceInstanceRefData))
			{
				deviceInstanceRefData.SetParentData(this);
				DeviceInstanceRefsForSerialization.Add(deviceInstanceRefData);
			}
		}

		#endregion

		#region Building Functions

		private List<BuildingFunctionData> _buildingFunctions;

		/// <summary>
		/// Wert, der  die Gebäude-Funktionen beschreibt
		/// </summary>
		[XmlElement("BuildingFunction", Namespace = "http://www.vendor.example/dds2ets/0/1")]
		public List<BuildingFunctionData> BuildingFunctionsForSerialization => _buildingFunctions ?? (_buildingFunctions = new List<BuildingFunctionData>());

		/// <summary>
		/// Collection of building functions.
		/// </summary>
		[XmlIgnore]
		public IReadOnlyCollection<BuildingFunctionData> BuildingFunctions => BuildingFunctionsForSerialization;

		/// <summary>
		/// Adds a building function to this building piece.
		/// </summary>
		/// <exception cref="ArgumentNullException"><paramref name="buildingFunctionData"/> is <c>null</c></exception>
		internal void AddBuildingFunction(BuildingFunctionData buildingFunctionData)
		{
			if (buildingFunctionData == null)
			{
				throw new ArgumentNullException(nameof(buildingFunctionData));
			}

			// Same duplicate guard as for parts and device refs: a function is added and parented
			// once.
			if (!BuildingFunctions.Contains(buildingFunctionData))
			{
				buildingFunctionData.SetParentData(this);

				BuildingFunctionsForSerialization.Add(buildingFunctionData);
			}
		}

		#endregion

		/// <summary>
		/// Slash-separated path from the root part down to this one, e.g. "Building/Floor 1/Room
		/// 3"; a missing name contributes an empty segment, as in "Building//Room 3".
		/// </summary>
		[XmlIgnore]
		public string FullText
		{
			get
			{
				var list = new List<string>();
				list.Add(Name ?? "");

				var parent = ParentBuildingPartData;
				while (parent != null)
				{
					list.Add(parent.Name ?? "");
					parent = parent.ParentBuildingPartData;
				}

				// Names were collected from this part upward, so they are reversed to read root
				// first.
				list.Reverse();

				var fullText = new StringBuilder();
				foreach (var item in list)
				{
					fullText.AppendFormat("{0}{1}", fullText.Length > 0 ? "/" : "", item);
				}

				return fullText.ToString();
			}
		}

		[XmlIgnore]
		public string EtsBuildingPartIdentifier { get; set; }

		[XmlIgnore]
		internal Func<IEtsObject> EtsObject { get; set; }

		#region Deserialization support

		/// <summary>
		/// Runs after XML loading: empty attributes become null, then parent links are rebuilt
		/// top-down so children see a fully set parent.
		/// </summary>
		internal void AfterDeserialize(DeserializationContext context, InstallationData installationData, BuildingPartData parent)
		{
			// An attribute written as empty is read back as an empty string, so it is normalized
			// to null to match a part where the value was never set.
			if (Id == "")
			{
				Id = null;
			}
			if (Name == "")
			{
				Name = null;
			}
			if (Number == "")
			{
				Number = null;
			}
			if (Description == "")
			{
				Description = null;
			}
			if (Comment == "")
			{
				Comment = null;
			}

			InstallationData = installationData;
			ParentBuildingPartData = parent;

			foreach (var buildingPartData in _buildingParts ?? new List<BuildingPartData>())
			{
				buildingPartData.AfterDeserialize(context, installationData, this);
			}

			foreach (var deviceInstanceData in _deviceInstanceRefs ?? new List<DeviceInstanceRefData>())
			{
				// Device refs use AfterSerialize, not AfterDeserialize, as shown.
				deviceInstanceData.AfterSerialize(context, this);
			}

			foreach (var buildingFunctionData in _buildingFunctions ?? new List<BuildingFunctionData>())
			{
				buildingFunctionData.AfterDeserialize(context, this);
			}
		}

		#endregion
	}
}
