/*
 * Flattens the parsed project model in Data into a DataSet. TransformToDataSet creates the schema,
 * then fills one table after another while a single TransformToDataSetContext passes text
 * converters between the steps. Devices, group objects and channels are each collected by the same
 * walk over every installation: areas, then lines, then devices on each line and its segments,
 * then the installation's unassigned devices. The device step gives devices with no Id a generated
 * local Id, so later steps that emit device.Id use the same value. Static helpers parse group
 * addresses, individual addresses, manufacturers and datapoint types, and format communication
 * object flags.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.XPath;
using Lorvinor.Ets4Addins.ProjectDataExchange.XmlData;
using ProjectDataExchangeConverter.Model;
using System.Globalization;
using Knx.Ets.Common.Types.Enumerations;
using System.Data;

namespace ProjectDataExchangeConverter
{
	public partial class PdeXmlDocument
	{
		/// <summary>
		/// Accepts a plain decimal value, a hex value prefixed with "0x" or "$", or slash-style
		/// two- or three-level notation. A null or empty string throws FormatException, and so does
		/// a string that is neither a number nor a split into two or three parts.
		/// </summary>
		private static ushort ParseGroupAddress(string data)
		{
			if (string.IsNullOrEmpty(data))
				throw new FormatException(string.Format(Properties.Resources.ConvertError_GroupAddress, data));

			NumberStyles numberStyle = NumberStyles.Integer;

			// Detect hex or dec addresses
			if (data.StartsWith("0x"))
			{
				// The prefix is removed before TryParse and stays removed for the dotted fallback
				// below, so the error message shows the stripped text.
				numberStyle = NumberStyles.HexNumber;
				data = data.Substring(2);
			}
			else if (data.StartsWith("$"))
			{
				numberStyle = NumberStyles.HexNumber;
				data = data.Substring(1);
			}

			ushort result;
			// A dotted string such as "11/3/105" fails TryParse and falls through to the split
			// below.
			if (!ushort.TryParse(data, numberStyle, CultureInfo.InvariantCulture, out result))
			{
				// Otherwise, try to parse the dotted notation like "11/3/105"
				string[] parts = data.Split(GroupAddressSeparators, StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length == 3)
				{
					// Three levels pack as main<<11 | middle<<8 | sub; "11/3/105" gives 22528 +
					// 768 + 105 = 23401.
					result = (ushort)((Convert.ToUInt16(parts[0]) << 11) | (Convert.ToUInt16(parts[1]) << 8) | Convert.ToUInt16(parts[2]));
				}
				else if (parts.Length == 2)
				{
					// Two levels pack as main<<11 | sub; "1/200" gives 2048 + 200 = 2248.
					result = (ushort)((Convert.ToUInt16(parts[0]) << 11) | Convert.ToUInt16(parts[1]));
				}
				else
					throw new FormatException(string.Format(Properties.Resources.ConvertError_GroupAddress, data));
			}
			return result;
		}

		/// <summary>
		/// Returns the area and line packed into one byte (area&lt;&lt;4 | line) plus the device
		/// number. "1.2.3" gives (18, 3), "1.2.-" marks a coupler and gives (18, null), and a "-"
		/// in the first or second part gives (null, null). Null, empty, or any part count other
		/// than three throws FormatException.
		/// </summary>
		private static Tuple<byte?, byte?> ParseIndividualAddress(string data)
		{
			if (!string.IsNullOrEmpty(data))
			{
				string[] elems = data.Split(IndividualAddressSeparators, StringSplitOptions.RemoveEmptyEntries);
				if (elems.Length == 3)
				{
					if (elems[0].StartsWith("-") || elems[1].StartsWith("-"))
					{
						// Unassigned
						return Tuple.Create<byte?, byte?>(null, null);
					}
					// Convert.ToByte throws if a part is not numeric or is above 255.
					var area = (byte)((Convert.ToByte(elems[0]) << 4) | Convert.ToByte(elems[1]));
					if (elems[2].StartsWith("-"))
					{
						// Area or line coupler
						return Tuple.Create<byte?, byte?>(area, null);
					}
					else
					{
						// Regular device
						return Tuple.Create<byte?, byte?>(area, Convert.ToByte(elems[2]));
					}
				}
			}
			throw new FormatException(string.Format(Properties.Resources.ConvertError_IndividualAddress, data));
		}

		/// <summary>
		/// Null, DBNull and "" return the default, and an int is returned unchanged. A string is
		/// first mapped through the converter's fuzzy lookup when one is given, then
		/// Convert.ToInt32 turns it into a number and throws if the result is not numeric.
		/// </summary>
		private static int ParseManufacturer(object value, int @default, AdaptableEnumTextConverter converter)
		{
			if (value == null || value is DBNull)
			{
				return @default;
			}
			else if (value is int intValue)
			{
				return intValue;
			}
			else if (value is string strValue)
			{
				if (strValue == "")
					return @default;
				if (converter != null)
				{
					strValue = converter.FuzzyExternalToInternal(strValue);
				}
				return Convert.ToInt32(strValue);
			}
			else
			{
				return Convert.ToInt32(value);
			}
		}

		/// <summary>
		/// Maps in the opposite direction from the overload above: an internal value goes to its
		/// external text through the converter. Empty input gives "", and without a converter the
		/// value passes through unchanged.
		/// </summary>
		private static string ParseManufacturer(string value, AdaptableEnumTextConverter converter)
		{
			if (string.IsNullOrEmpty(value))
				return "";
			return (converter != null) ? converter.InternalToExternal(value) : value;
		}

		/// <summary>
		/// Maps external datapoint type text to the internal form. Empty input gives "", and
		/// without a converter the value passes through unchanged.
		/// </summary>
		private static string ParseDatapointType(string value, AdaptableEnumTextConverter converter)
		{
			if (string.IsNullOrEmpty(value))
				return "";
			return (converter != null) ? converter.ExternalToInternal(value) : value;
		}

		private static string CreateLocalId()
		{
			// The "N" format yields 32 hex digits with no dashes, so each call returns a new Id
			// that carries the "$LOCAL-" marker.
			return "$LOCAL-" + Guid.NewGuid().ToString("N");
		}

		/// <summary>
		/// The call order matters. AddDevicesToDataSet assigns missing device Ids, and the group
		/// object and channel steps after it write device.Id into their rows.
		/// </summary>
		public DataSet TransformToDataSet()
		{
			var dataSet = new DataSet();
			CreateSchema(dataSet);

			var context = new TransformToDataSetContext();

			AddProjectInformationToDataSet(context, dataSet);
			AddGroupRangesToDataSet(context, dataSet);
			AddGroupAddressesToDataSet(context, dataSet);
			AddSpacesToDataSet(context, dataSet);
			AddTradesToDataSet(context, dataSet);
			AddDevicesToDataSet(context, dataSet);
			AddIpConfigsToDataSet(context, dataSet);
			AddGroupObjectsToDataSet(context, dataSet);
			AddChannelsToDataSet(context, dataSet);
			AddParametersToDataSet(context, dataSet);
			AddProductsToDataSet(context, dataSet);

			return dataSet;
		}

		private void AddProjectInformationToDataSet(TransformToDataSetContext context, DataSet result)
		{
			var projectInformation = Data.ProjectInformation;
			if (projectInformation != null)
			{
				// Values are positional, so their order must match the columns that CreateSchema
				// defines for this table. No row is added when there is no project information.
				result.Tables["ProjectInformation"].Rows.Add(new object[] {
					projectInformation.ProjectGuid,
					projectInformation.GroupAddressStyle,
					projectInformation.Name,
					projectInformation.ProjectId,
				});
			}
		}

		/// <summary>
		/// For each line, the line's own devices come first, followed by the devices in its
		/// segments.
		/// </summary>
		private void AddDevicesToDataSet(TransformToDataSetContext context, DataSet result)
		{
			var dataTable = result.Tables["Device"];
			foreach (var install in Data.Installations)
			{
				foreach (var area in install.TopologyData.Areas)
				{
					foreach (var line in area.Lines)
					{
						// Add all devices
						foreach (var device in line.Devices.Concat(line.Segments.SelectMany(s => s.Devices)))
						{
							AddDeviceToDataSet(context, dataTable, device);
						}
					}
				}
				// Add all devices added directly to the installation
				foreach (var device in install.TopologyData.UnassignedDevices)
				{
					AddDeviceToDataSet(context, dataTable, device);
				}
			}
		}
		private static object NullableBoolToDbValue(bool? value)
		{
			// Maps a missing value to DBNull so the cell stays empty instead of holding null.
			return value.HasValue ? (object)value.Value : DBNull.Value;
		}
		/// <summary>
		/// Writes one Device row. Where a template device is referenced, its application name,
		/// name, address text, program refs and manufacturer data take priority over the device's
		/// own values.
		/// </summary>
		private void AddDeviceToDataSet(TransformToDataSetContext context, DataTable dataTable, DeviceInstanceData device)
		{
			var templateDevice = device.TemplateDeviceRefData?.TemplateDeviceData;
			if (string.IsNullOrEmpty(device.Id))
			{
				// This assigns the Id on the device object itself, not only in the row, so group
				// object rows written later carry the same Id.
				device.Id = CreateLocalId();
			}
			string manufacturerName = templateDevice?.ManufacturerName;
			// When the template gives no manufacturer name, the numeric ManufacturerID is passed
			// through the converter to get display text; an ID of 0 leaves the name null.
			if (string.IsNullOrEmpty(manufacturerName) && device.ManufacturerID != 0)
			{
				manufacturerName = ParseManufacturer($"{device.ManufacturerID}", context.ManufacturerIdConverter);
			}
			// Values are positional and must match the Device schema. The template ref Id is
			// written only when it differs from the device's own Id. Each communication object
			// that has connectors becomes one line such as "[3]=1/2/3 1/2/4". The manufacturer ref
			// Id falls back to "M-" plus four hex digits, so ID 200 gives "M-00C8". The numeric
			// column reads the hex after the first two characters of the template's ref Id, so
			// "M-00C8" gives 200.
			dataTable.Rows.Add(new object[]
			{
				device.Id,
				device.FormatIndividualAddress(),
				device.Segment?.Number,
				device.Name,
				device.BuildingPart != null ? (object)device.BuildingPart.Id : DBNull.Value,
				device.BuildingPart != null ? device.BuildingPart.Name : "",
				device.BuildingPart != null ? device.BuildingPart.FullText : "",
				device.Trade != null ? (object)device.Trade.Id : DBNull.Value,
				device.Trade != null ? device.Trade.Name : "",
				device.Trade != null ? device.Trade.FullText : "",
				device.Comment,
				device.Description,
				device.CompletionStatus != CompletionStatus.Unknown ? context.CompletionStatusTextConverter.EnumValueToExternal(device.CompletionStatus) : null,
				device.SerialNumber,
				manufacturerName,
				device.ProductName,
				device.OrderNumber,
				templateDevice != null ? templateDevice.ApplicationName : device.ApplicationName,
				NullableBoolToDbValue(device.IndividualAddressLoaded),
				NullableBoolToDbValue(device.ApplicationProgramLoaded),
				NullableBoolToDbValue(device.ParametersLoaded),
				NullableBoolToDbValue(device.CommunicationPartLoaded),
				NullableBoolToDbValue(device.MediumConfigLoaded),
				device.TemplateDeviceRefData != null && device.TemplateDeviceRefData.RefId != device.Id ? device.TemplateDeviceRefData.RefId : null,
				templateDevice != null ? templateDevice.Name : device.Name,
				templateDevice != null ? templateDevice.AddressString : device.AddressString,

				// Communication objects formatted in one string
				string.Join(Environment.NewLine, device.ComObjectInstances.Where(o => o.Connectors.Any()).Select(o =>
					$"[{o.Number}]={string.Join(" ", o.Connectors.Select(a => a.GroupAddressData?.Format(GroupAddressStyle, true)))}"
				)),

				device.UsesPlugins ? (object)true : DBNull.Value,

				device.RequiresExternalSoftware ? (object)true : DBNull.Value,
				templateDevice != null ? templateDevice.Hardware2ProgramRefId : device.Hardware2ProgramRefId,
				templateDevice?.ProductRefId,

				// Manufacturer Catalog ID
				templateDevice != null ? templateDevice.ManufacturerRefId : string.Format("M-{0:X4}", device.ManufacturerID),
				templateDevice != null && !string.IsNullOrEmpty(templateDevice.ManufacturerRefId)
					? Convert.ToInt32(templateDevice.ManufacturerRefId.Substring(2), 16)
					: device.ManufacturerID,
				templateDevice?.ApplicationProgramNumber,
				templateDevice?.ApplicationProgramVersion,
			}
			);
		}

		/// <summary>
		/// Uses the same topology walk as AddDevicesToDataSet, so devices appear in the same order.
		/// </summary>
		private void AddGroupObjectsToDataSet(TransformToDataSetContext context, DataSet result)
		{
			var dataTable = result.Tables["GroupObject"];
			foreach (var install in Data.Installations)
			{
				foreach (var area in install.TopologyData.Areas)
				{
					foreach (var line in area.Lines)
					{
						// Add all devices
						foreach (var device in line.Devices.Concat(line.Segments.SelectMany(s => s.Devices)))
						{
							AddDeviceGroupObjectsToDataSet(dataTable, device);
						}
					}
				}
				// Add all devices added directly to the installation
				foreach (var device in install.TopologyData.UnassignedDevices)
				{
					AddDeviceGroupObjectsToDataSet(dataTable, device);
				}
			}
		}

		private void AddDeviceGroupObjectsToDataSet(DataTable dataTable, DeviceInstanceData device)
		{
			// Uses the full individual address when it is available. A device that has a line but
			// no full address gets "area.line.---" with two-digit numbers, for example
			// "01.02.---", and a device with no line gets "--.--.---".
			string address = device.Line != null ?
				(device.FullAddress is IndividualAddress ia
				? ia.ToString()
				: $"{device.Area?.Address:D2}.{device.Line.Address:D2}.---") :
				"--.--.---";

			string deviceName = device.Name;
			string deviceDescription = device.Description;

			// Objects from module instances are merged with the device's own objects and sorted by
			// number. OrderBy is stable, so equal numbers keep their merge order.
			foreach (ComObjectInstanceData co in device.ComObjectInstances.Concat(device.ModuleInstances.SelectMany(m => m.ComObjectInstances)).OrderBy(a => a.Number))
			{
				string comObjectRefId = co.ComObjectRefId;
				// For a legacy Id, a warning is logged for each such object. The ref Id is derived
				// from that Id only when ComObjectRefId is empty.
				if (!string.IsNullOrEmpty(co.Id))
				{
					_log.WarnFormat("CommunicationObjectInstanceRef.Id is deprecated. Please use ComObjectRefId");
					if (string.IsNullOrEmpty(comObjectRefId))
					{
						comObjectRefId = Model.Utils.GetComObjectRefIdUniquePart(co.Id);
					}
				}

				// Values are positional and must match the GroupObject schema. The flags summary
				// comes from whichever FormatComObjectFlags overload matches the flag types.
				dataTable.Rows.Add(
					new object[] {
						device.Id,
						address,
						device.Segment?.Number,
						deviceName,
						co.ChannelName,
						co.Number,
						co.Size,
						co.Text,
						co.FunctionText,
						co.Description,
						string.Join(" ", co.Connectors.Select(a => a.GroupAddressData?.Format(GroupAddressStyle, true))),
						co.Priority,
						co.ReadFlag,
						co.WriteFlag,
						co.ReadOnInitFlag,
						co.TransmitFlag,
						co.CommunicationFlag,
						co.UpdateFlag,
						FormatComObjectFlags(co.CommunicationFlag, co.ReadFlag, co.WriteFlag, co.TransmitFlag, co.UpdateFlag, co.ReadOnInitFlag),
						deviceDescription,
						comObjectRefId,
					}
				);
			}
		}

		/// <summary>
		/// Builds six slots in this order: communication, read, write, transmit, update,
		/// read-on-init. A slot holds the flag's resource text when the value is "enabled" or
		/// "true" (case ignored), "-" for any other value, and a space when the value is empty or
		/// null.
		/// </summary>
		private static string FormatComObjectFlags(string commFlag, string readFlag, string writeFlag, string transmitFlag, string updateFlag, string readOnInitFlag)
		{
			var sb = new StringBuilder();
			sb.Append(!string.IsNullOrEmpty(commFlag) ? (commFlag.Equals("enabled", StringComparison.OrdinalIgnoreCase) || commFlag.Equals("true", StringComparison.OrdinalIgnoreCase))
			? Properties.Resources.CommunicationFlag : "-" : " ");
			sb.Append(!string.IsNullOrEmpty(readFlag) ? (readFlag.Equals("enabled", StringComparison.OrdinalIgnoreCase) || readFlag.Equals("true", StringComparison.OrdinalIgnoreCase))
			? Properties.Resources.ReadFlag : "-" : " ");
			sb.Append(!string.IsNullOrEmpty(writeFlag) ? (writeFlag.Equals("enabled", StringComparison.OrdinalIgnoreCase) || writeFlag.Equals("true", StringComparison.OrdinalIgnoreCase))
			? Properties.Resources.WriteFlag : "-" : " ");
			sb.Append(!string.IsNullOrEmpty(transmitFlag) ? (transmitFlag.Equals("enabled", StringComparison.OrdinalIgnoreCase) || transmitFlag.Equals("true", StringComparison.OrdinalIgnoreCase))
			? Properties.Resources.TransmitFlag : "-" : " ");
			sb.Append(!string.IsNullOrEmpty(updateFlag) ? (updateFlag.Equals("enabled", StringComparison.OrdinalIgnoreCase) || updateFlag.Equals("true", StringComparison.OrdinalIgnoreCase))
			? Properties.Resources.UpdateFlag : "-" : " ");
			sb.Append(!string.IsNullOrEmpty(readOnInitFlag) ? (readOnInitFlag.Equals("enabled", StringComparison.OrdinalIgnoreCase) || readOnInitFlag.Equals("true", StringComparison.OrdinalIgnoreCase))
			? Properties.Resources.ReadOnInitFlag : "-" : " ");
			return sb.ToString();
		}

		/// <summary>
		/// Uses the same six-slot layout as the string overload: resource text for true, "-" for
		/// false, and a space when there is no value.
		/// </summary>
		private static string FormatComObjectFlags(bool? commFlag, bool? readFlag, bool? writeFlag, bool? transmitFlag, bool? updateFlag, bool? readOnInitFlag)
		{
			var sb = new StringBuilder();
			sb.Append(commFlag.HasValue ? (commFlag.Value) ? Properties.Resources.CommunicationFlag : "-" : " ");
			sb.Append(readFlag.HasValue ? (readFlag.Value) ? Properties.Resources.ReadFlag : "-" : " ");
			sb.Append(writeFlag.HasValue ? (writeFlag.Value) ? Properties.Resources.WriteFlag : "-" : " ");
			sb.Append(transmitFlag.HasValue ? (transmitFlag.Value) ? Properties.Resources.TransmitFlag : "-" : " ");
			sb.Append(updateFlag.HasValue ? (updateFlag.Value) ? Properties.Resources.UpdateFlag : "-" : " ");
			sb.Append(readOnInitFlag.HasValue ? (readOnInitFlag.Value) ? Properties.Resources.ReadOnInitFlag : "-" : " ");
			return sb.ToString();
		}

		private void AddChannelsToDataSet(TransformToDataSetContext context, DataSet result)
		{
			var dataTable = result.Tables["Channel"];
			foreach (var install in Data.Installations)
			{
				// Installations without topology data are skipped here.
				if (install.TopologyData != null)
				{
					// Maps each group address to every building function that references it,
					// across all building parts of the installation. One address can yield several
					// functions, and a function appears once for each of its refs to that address.
					var buildingFunctionsByGroupAddressRef = install.AllDescendentBuildingParts
						.SelectMany(bp => bp.BuildingFunctions)
						.SelectMany(f => f.GroupAddressRefs, (f, g) => Tuple.Create(g, f))
						.ToLookup(gf => gf.Item1.GroupAddressData, gf => gf.Item2);

					foreach (var area in install.TopologyData.Areas)
					{
						foreach (var line in area.Lines)
						{
							// Add all devices
							foreach (var device in line.Devices.Concat(line.Segments.SelectMany(s => s.Devices)))
							{
								AddDeviceChannelsToDataSet(context, dataTable, device, install, buildingFunctionsByGroupAddressRef);
							}
						}
					}
					// Add all devices added directly to the installation
					foreach (var device in install.TopologyData.UnassignedDevices)
					{
						AddDeviceChannelsToDataSet(context, dataTable, device, install, buildingFunctionsByGroupAddressRef);
					}
				}
			}
		}
	}
}
