/*
 * Builds device parameter instances and group object (communication object) instances into a
 * ProjectData model from two tables of a DataSet. Each method first makes sure the project has a
 * first installation with a topology. It then resolves every row to a device, either through a
 * device Id lookup built from the existing topology or by creating area, line, segment and device
 * from an individual address. Finally it attaches the row's data to that device or to one of its
 * module instances. Group object rows also register group addresses in that same installation and
 * link them to the object through connectors.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Lorvinor.Ets4Addins.ProjectDataExchange.XmlData;
using Lorvinor.EtsApps.AppFramework.Model;

using ProjectDataExchangeConverter.Model;
using ProjectDataExchangeConverter.Properties;

namespace ProjectDataExchangeConverter
{
	public partial class PdeXmlDocument
	{
        #region DataSet transform

        /// <summary>
        /// Reads the "DeviceParameter" table and adds parameter instances to the matching device or
        /// module instance; a project without that table is left untouched. Every column is
        /// optional: a missing column yields null for that field, so tables that carry only some
        /// columns still load. Rows are processed in table order, and for a repeated ref id on the
        /// same target only the first row's data is kept.
        /// </summary>
        private static void TransformParametersFromDataSet(TransformFromDataSetContext context, DataSet dataSet, ProjectData project)
		{
            DataTable deviceParameterTable = dataSet.Tables["DeviceParameter"];
            if (deviceParameterTable == null)
               return;

            // legacy support
            DataColumn deviceIdColumn = deviceParameterTable.Columns["DeviceId"]; // MapInstanceId
            // Columns are looked up by name and are null when absent; each read below checks its
            // column first, so a missing column never throws.
            DataColumn deviceAddressColumn = deviceParameterTable.Columns["DeviceAddress"];
            DataColumn deviceLineSegmentNumberColumn = deviceParameterTable.Columns["DeviceLineSegmentNumber"];
            DataColumn deviceNameColumn = deviceParameterTable.Columns["DeviceName"];
            DataColumn refIdColumn = deviceParameterTable.Columns["RefId"];
            DataColumn applProgIndexColumn = deviceParameterTable.Columns["ApplProgIndex"];
            DataColumn nameColumn = deviceParameterTable.Columns["Name"];
            DataColumn textColumn = deviceParameterTable.Columns["Text"];
            DataColumn typeColumn = deviceParameterTable.Columns["Type"];
            DataColumn valueColumn = deviceParameterTable.Columns["Value"];

            // Rows are always placed in the first installation. If none exists, one is created,
            // and its Id is set to the project id with "-0" appended only when a project id is
            // known; otherwise the Id keeps the model default.
            InstallationData installation = project.Installations.FirstOrDefault();
            if (installation == null)
			{
				installation = new InstallationData();
                if (project.ProjectInformation != null && project.ProjectInformation.ProjectId != null)
                        installation.Id = project.ProjectInformation.ProjectId + "-0";
				project.AddInstallation(installation);
			}

			// A missing topology is created so the address-based device creation below always has
			// a tree to add areas to.
			TopologyData topology = installation.TopologyData;
			if (topology == null)
			{
				topology = new TopologyData();
				installation.TopologyData = topology;
			}

			// The id map is built only when the table has a DeviceId column; without it idToDevice
			// stays null and every row falls back to its individual address.
			Dictionary<string, DeviceInstanceData> idToDevice = null;
			if (deviceIdColumn != null)
			{
				idToDevice = new Dictionary<string, DeviceInstanceData>();
                // Collects devices placed directly on lines, devices inside line segments, and
                // unassigned devices, so an id can match a device wherever it sits.
                foreach (AreaData area in topology.Areas)
                    foreach (LineData line in area.Lines)
                        foreach (DeviceInstanceData device in line.Devices.Concat(line.Segments.SelectMany(s => s.Devices)))
						{
                            // Devices with a null or empty Id are skipped; two devices with the
                            // same Id make Dictionary.Add throw an ArgumentException, which ends
                            // the whole transform.
                            if (!string.IsNullOrEmpty(device.Id))
                                idToDevice.Add(device.Id, device);
						}
                foreach (DeviceInstanceData unassignedDevice in topology.UnassignedDevices)
				{
                    if (!string.IsNullOrEmpty(unassignedDevice.Id))
                        idToDevice.Add(unassignedDevice.Id, unassignedDevice);
				}
			}

			foreach (DataRow row in deviceParameterTable.Rows.Cast<DataRow>())
			{
                // Legacy support
                string mapInstanceId = deviceIdColumn != null ? ParseString(row[deviceIdColumn], true) : null;

                // Legacy support
                string deviceAddress = ParseString(deviceAddressColumn != null ? row[deviceAddressColumn] : null, true);
                // Empty address text gives no address at all. Otherwise the first element of the
                // pair holds area and line, the second the device address, and either may be null.
                Tuple<byte?, byte?> individualAddress = string.IsNullOrEmpty(deviceAddress) ? null : ParseIndividualAddress(deviceAddress);
                // A missing or empty segment number defaults to 0, which below means the device
                // sits directly on the line rather than in a segment.
                byte lineSegmentNumber = (byte)ParseInt(deviceLineSegmentNumberColumn != null ? row[deviceLineSegmentNumberColumn] : null, 0);
                string deviceName = deviceNameColumn != null ? ParseString(row[deviceNameColumn], true) : null; // Legacy support
                string refId = refIdColumn != null ? ParseString(row[refIdColumn], true) : null;
                string applProgIndex = applProgIndexColumn != null ? ParseString(row[applProgIndexColumn], true) : null;
                string name = nameColumn != null ? ParseString(row[nameColumn], true) : null;
                string text = textColumn != null ? ParseString(row[textColumn], true) : null;
                string type = typeColumn != null ? ParseString(row[typeColumn], true) : null;
                string value = valueColumn != null ? ParseString(row[valueColumn], true) : null;

				DeviceInstanceData device = null;
                // The id lookup wins when it succeeds; an id that is absent, or not found in the
                // map, falls back to the individual address. When both fail, device stays null and
                // the row is dropped without error.
                if (mapInstanceId == null || idToDevice == null || !idToDevice.TryGetValue(mapInstanceId, out device))
				{
                    if (individualAddress != null && individualAddress.Item1.HasValue && individualAddress.Item2.HasValue)
					{
                        byte areaNumber = (byte)((individualAddress.Item1 >> 4) & 0xF);
                        byte lineNumber = (byte)(individualAddress.Item1 & 0xF);

						// Missing area, line, segment and device nodes are created on demand, so
						// rows for devices not yet in the topology build it up; new lines and
						// segments get medium Unknown.
						AreaData area = topology.FindArea(areaNumber);
						if (area == null)
						{
							area = new AreaData(areaNumber);
							topology.AddArea(area);
						}

						LineData line = area.FindLine(lineNumber);
						if (line == null)
						{
                            line = new LineData(lineNumber, MediumTypeNumber.Unknown, 0);
							area.AddLine(line);
						}

						// Segment number 0 places the device on the line itself; any other number
						// places it in that segment, so the same device address can exist
						// separately on the line and in a segment.
						if (lineSegmentNumber != 0)
						{
							SegmentData segment = line.FindSegment(lineSegmentNumber);
							if (segment == null)
							{
                                segment = new SegmentData(lineSegmentNumber, MediumTypeNumber.Unknown, 0);
                                line.AddSegment(segment);
                            }

                            device = segment.FindDevice(individualAddress.Item2.Value);
							if (device == null)
							{
                                device = new DeviceInstanceData(individualAddress.Item2.Value);
								segment.AddDevice(device);
							}
						}
						else
						{
                            device = line.FindDevice(individualAddress.Item2.Value);
							if (device == null)
							{
                                device = new DeviceInstanceData(individualAddress.Item2.Value);
								line.AddDevice(device);
							}
						}
					}
				}

				if (device != null)
				{
                    // Neu für ModulInstanzen
                    string moduleInstanceId = Utils.GetModuleInstanceIdFromParameterRefId(refId);
                    // When a module instance id can be derived from the ref id, the parameter goes
                    // under that module instance of the device, created when the device has none
                    // with that Id; otherwise it belongs to the device directly.
                    if (moduleInstanceId != null)
                    {
                        ModuleInstanceData moduleInstance = device.ModuleInstances.FirstOrDefault(m => m.Id == moduleInstanceId);
                        if (moduleInstance == null)
                        {
                            moduleInstance = new ModuleInstanceData() { Id = moduleInstanceId };
                            device.AddModuleInstanceData(moduleInstance);
                        }

                        // Parameters are matched by ParameterRefId within the module instance;
                        // when one already exists the row is ignored entirely, so the first row
                        // for a ref id wins.
                        ParameterInstanceData parameterInstance = moduleInstance.ParameterInstances.FirstOrDefault(a => a.ParameterRefId == refId);
                        if (parameterInstance == null)
                        {
                            // ApplProgIndex is 0 for empty text, otherwise Convert.ToUInt32, which
                            // throws on non-numeric or negative text; the value is trimmed, and
                            // every parameter created here is marked user writable.
                            parameterInstance = new ParameterInstanceData()
                            {
                                ParameterRefId = refId,
                                ApplProgIndex = string.IsNullOrEmpty(applProgIndex) ? 0u : Convert.ToUInt32(applProgIndex),
                                Name = name,
                                ParameterType = type,
                                Text = text,
                                Value = value?.Trim(),
                                IsUserWritable = true,
                            };
                            moduleInstance.AddParameterInstanceRefData(parameterInstance);
                        }
                    }
                    else
                    {
                        // Same first-row-wins matching by ParameterRefId, but among the parameters
                        // attached directly to the device.
                        ParameterInstanceData parameterInstance = device.ParameterInstances.FirstOrDefault(a => a.ParameterRefId == refId);
                        if (parameterInstance == null)
                        {
                            parameterInstance = new ParameterInstanceData()
                            {
                                ParameterRefId = refId,
                                ApplProgIndex = string.IsNullOrEmpty(applProgIndex) ? 0u : Convert.ToUInt32(applProgIndex),
                                Name = name,
                                ParameterType = type,
                                Text = text,
                                Value = value?.Trim(),
                                IsUserWritable = true,
                            };
                            device.AddParameterInstanceRefData(parameterInstance);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the "GroupObject" table and adds communication object instances to devices or
        /// module instances, resolving devices the same way as the parameter transform, then links
        /// each object to group addresses. An absent table leaves the project untouched. Objects
        /// are matched by number rather than by ref id, and a later row with an already known
        /// number still adds its group addresses to the existing object.
        /// </summary>
        private static void TransformGroupObjectsFromDataSet(TransformFromDataSetContext context, DataSet dataSet, ProjectData project)
        {
            DataTable groupObjectTable = dataSet.Tables["GroupObject"];
            if (groupObjectTable == null)
               return;

            // legacy support
            DataColumn deviceIdColumn = groupObjectTable.Columns["DeviceId"]; // MapInstanceId
            // As in the parameter table, every column is optional and null when absent.
            DataColumn comObjectRefIdColumn = groupObjectTable.Columns["ComObjectRefId"];
            DataColumn deviceAddressColumn = groupObjectTable.Columns["DeviceAddress"];
            DataColumn deviceLineSegmentNumberColumn = groupObjectTable.Columns["DeviceLineSegmentNumber"];

            DataColumn channelNameColumn = groupObjectTable.Columns["ChannelName"];
            DataColumn numberColumn = groupObjectTable.Columns["Number"];
            DataColumn sizeColumn = groupObjectTable.Columns["Size"];
            DataColumn textColumn = groupObjectTable.Columns["Text"];
            DataColumn functionTextColumn = groupObjectTable.Columns["FunctionText"];
            DataColumn descriptionColumn = groupObjectTable.Columns["Description"];
            DataColumn groupAddressesColumn = groupObjectTable.Columns["GroupAddresses"];
            DataColumn priorityColumn = groupObjectTable.Columns["Priority"];
            DataColumn readFlagColumn = groupObjectTable.Columns["ReadFlag"];
            DataColumn writeFlagColumn = groupObjectTable.Columns["WriteFlag"];
            DataColumn readOnInitFlagColumn = groupObjectTable.Columns["ReadOnInitFlag"];
            DataColumn transmitFlagColumn = groupObjectTable.Columns["TransmitFlag"];
            DataColumn commFlagColumn = groupObjectTable.Columns["CommunicationFlag"];
            DataColumn updateFlagColumn = groupObjectTable.Columns["UpdateFlag"];
            // The Flags column holds all six flags as one string, one character per flag; when
            // present and non-empty it overrides the separate flag columns.
            DataColumn flagsColumn = groupObjectTable.Columns["Flags"];

            // Same first-installation and topology setup as for parameters; group addresses found
            // below are stored in this installation too.
            InstallationData installation = project.Installations.FirstOrDefault();
            if (installation == null)
            {
                installation = new InstallationData();
                if (project.ProjectInformation != null && project.ProjectInformation.ProjectId != null)
                    installation.Id = project.ProjectInformation.ProjectId + "-0";
                project.AddInstallation(installation);
            }

            TopologyData topology = installation.TopologyData;
            if (topology == null)
            {
                topology = new TopologyData();
                installation.TopologyData = topology;
            }

            // Same Id-to-device map as for parameters, built only when the DeviceId column exists;
            // a duplicate device Id throws from Dictionary.Add.
            Dictionary<string, DeviceInstanceData> idToDevice = null;
            if (deviceIdColumn != null)
            {
                idToDevice = new Dictionary<string, DeviceInstanceData>();
                foreach (AreaData area in topology.Areas)
                    foreach (LineData line in area.Lines)
                        foreach (DeviceInstanceData device in line.Devices.Concat(line.Segments.SelectMany(s => s.Devices)))
                        {
                            if (!string.IsNullOrEmpty(device.Id))
                                idToDevice.Add(device.Id, device);
                        }
                foreach (DeviceInstanceData unassignedDevice in topology.UnassignedDevices)
                {
                    if (!string.IsNullOrEmpty(unassignedDevice.Id))
                        idToDevice.Add(unassignedDevice.Id, unassignedDevice);
                }
            }

            foreach (DataRow row in groupObjectTable.Rows.Cast<DataRow>())
            {
                // Legacy support
                string mapInstanceId = deviceIdColumn != null ? ParseString(row[deviceIdColumn], true) : null;
                string comObjectRefId = comObjectRefIdColumn != null ? ParseString(row[comObjectRefIdColumn], true) : null;

                // Legacy support
                string deviceAddress = ParseString(deviceAddressColumn != null ? row[deviceAddressColumn] : null, true);
                Tuple<byte?, byte?> individualAddress = string.IsNullOrEmpty(deviceAddress) ? null : ParseIndividualAddress(deviceAddress);
                byte lineSegmentNumber = (byte)ParseInt(deviceLineSegmentNumberColumn != null ? row[deviceLineSegmentNumberColumn] : null, 0);
                string channelName = channelNameColumn != null ? ParseString(row[channelNameColumn], true) : null;
                // Number defaults to -1 when the column is missing or empty, which triggers the
                // fallback below that reads the number from the ref id.
                int number = ParseInt(numberColumn != null ? row[numberColumn] : null, -1);
                string size = sizeColumn != null ? ParseString(row[sizeColumn], true) : null;
                string text = textColumn != null ? ParseString(row[textColumn], true) : null;
                string description = descriptionColumn != null ? ParseString(row[descriptionColumn], true) : null;
                string functionText = functionTextColumn != null ? ParseString(row[functionTextColumn], true) : null;
                string groupAddresses = groupAddressesColumn != null ? ParseString(row[groupAddressesColumn], true) : null;
                // Priority text is converted through the context's converter, with Low as the
                // default; the value is stored on the object only when the Priority column exists.
                Knx.Ets.Common.Types.Enumerations.Priority priority = ParseEnum(priorityColumn != null ? row[priorityColumn] : null, Knx.Ets.Common.Types.Enumerations.Priority.Low, context.PriorityTextConverter);
                string readFlag = readFlagColumn != null ? ParseString(row[readFlagColumn], true) : null;
                string writeFlag = writeFlagColumn != null ? ParseString(row[writeFlagColumn], true) : null;
                string readOnInitFlag = readOnInitFlagColumn != null ? ParseString(row[readOnInitFlagColumn], true) : null;
                string transmitFlag = transmitFlagColumn != null ? ParseString(row[transmitFlagColumn], true) : null;
                string commFlag = commFlagColumn != null ? ParseString(row[commFlagColumn], true) : null;
                string updateFlag = updateFlagColumn != null ? ParseString(row[updateFlagColumn], true) : null;

                if (flagsColumn != null)
                {
                    string flags = ParseString(row[flagsColumn], true);
                    if (!string.IsNullOrEmpty(flags))
                    {
                        // Characters are taken by position; positions past the end of the string
                        // give null. For example, a three-character string leaves transmit, update
                        // and read-on-init unset.
                        string p1 = flags.Substring(0, 1);
                        string p2 = flags.Length >= 2 ? flags.Substring(1, 1) : null;
                        string p3 = flags.Length >= 3 ? flags.Substring(2, 1) : null;
                        string p4 = flags.Length >= 4 ? flags.Substring(3, 1) : null;
                        string p5 = flags.Length >= 5 ? flags.Substring(4, 1) : null;
                        string p6 = flags.Length >= 6 ? flags.Substring(5, 1) : null;

                        // Position order is communication, read, write, transmit, update,
                        // read-on-init. Each character is compared case-insensitively with the
                        // letter from the resources: a match gives "Enabled", any other character
                        // "Disabled". These assignments replace the separate column values, so a
                        // short Flags string turns a flag given in its own column back to null.
                        commFlag = !string.IsNullOrEmpty(p1) ? (p1.Equals(Resources.CommunicationFlag, StringComparison.OrdinalIgnoreCase) ? "Enabled" : "Disabled") : null;
                        readFlag = !string.IsNullOrEmpty(p2) ? (p2.Equals(Resources.ReadFlag, StringComparison.OrdinalIgnoreCase) ? "Enabled" : "Disabled") : null;
                        writeFlag = !string.IsNullOrEmpty(p3) ? (p3.Equals(Resources.WriteFlag, StringComparison.OrdinalIgnoreCase) ? "Enabled" : "Disabled") : null;
                        transmitFlag = !string.IsNullOrEmpty(p4) ? (p4.Equals(Resources.TransmitFlag, StringComparison.OrdinalIgnoreCase) ? "Enabled" : "Disabled") : null;
                        updateFlag = !string.IsNullOrEmpty(p5) ? (p5.Equals(Resources.UpdateFlag, StringComparison.OrdinalIgnoreCase) ? "Enabled" : "Disabled") : null;
                        readOnInitFlag = !string.IsNullOrEmpty(p6) ? (p6.Equals(Resources.ReadOnInitFlag, StringComparison.OrdinalIgnoreCase) ? "Enabled" : "Disabled") : null;
                    }
                }

                // Legacy support
                if (numberColumn == null || number == -1)
                {
                    // Without a number, a ref id starting with "O-" supplies one: the text after
                    // "O-" up to the first underscore is parsed, so "O-12_R-3" gives 12.
                    // Convert.ToInt32 throws when that text is not a number.
                    if (!string.IsNullOrEmpty(comObjectRefId) && comObjectRefId.StartsWith("O-"))
                    {
                        string[] split = comObjectRefId.Split('_');    
                        string legacyNumber = split[0].Substring(2);

                        number = Convert.ToInt32(legacyNumber);
                    }
                }

                DeviceInstanceData device = null;
                // Device resolution matches the parameter transform: id map first, then individual
                // address, with area and line taken from the nibbles and segment 0 meaning the
                // line itself; rows with neither are skipped.
                if (mapInstanceId == null || idToDevice == null || !idToDevice.TryGetValue(mapInstanceId, out device))
                {
                    if (individualAddress != null && individualAddress.Item1.HasValue && individualAddress.Item2.HasValue)
                    {
                        byte areaNumber = (byte)((individualAddress.Item1 >> 4) & 0xF);
                        byte lineNumber = (byte)(individualAddress.Item1 & 0xF);

                        AreaData area = topology.FindArea(areaNumber);
                        if (area == null)
                        {
                            area = new AreaData(areaNumber);
                            topology.AddArea(area);
                        }

                        LineData line = area.FindLine(lineNumber);
                        if (line == null)
                        {
                            line = new LineData(lineNumber, MediumTypeNumber.Unknown, 0);
                            area.AddLine(line);
                        }

                        if (lineSegmentNumber != 0)
                        {
                            SegmentData segment = line.FindSegment(lineSegmentNumber);
                            if (segment == null)
                            {
                                segment = new SegmentData(lineSegmentNumber, MediumTypeNumber.Unknown, 0);
                                line.AddSegment(segment);
                            }

                            device = segment.FindDevice(individualAddress.Item2.Value);
                            if (device == null)
                            {
                                device = new DeviceInstanceData(individualAddress.Item2.Value);
                                segment.AddDevice(device);
                            }
                        }
                        else
                        {
                            device = line.FindDevice(individualAddress.Item2.Value);
                            if (device == null)
                            {
                                device = new DeviceInstanceData(individualAddress.Item2.Value);
                                line.AddDevice(device);
                            }
                        }
                    }
                }

                if (device != null)
                {
                    // Neu für ModulInstanzen
                    string moduleInstanceId = Utils.GetModuleInstanceIdFromComObjectRefId(comObjectRefId);
                    // Holds either the newly created object or the one already present with the
                    // same number, so the group address step below always has a target.
                    ComObjectInstanceData comObjectInstance = null;
                    // The module instance id comes from the com object ref id; when one is found
                    // the object goes under that module instance, created on demand, otherwise
                    // directly under the device.
                    if (moduleInstanceId != null)
                    {
                        ModuleInstanceData moduleInstance = device.ModuleInstances.FirstOrDefault(m => m.Id == moduleInstanceId);
                        if (moduleInstance == null)
                        {
                            moduleInstance = new ModuleInstanceData() { Id = moduleInstanceId };
                            device.AddModuleInstanceData(moduleInstance);
                        }

                        // Objects are matched by Number within the module instance; an existing
                        // match is reused unchanged, so only the first row for a number sets text,
                        // size, priority and flags.
                        comObjectInstance = moduleInstance.ComObjectInstances.FirstOrDefault(a => a.Number == number);
                        if (comObjectInstance == null)
                        {
                            // Empty flag strings are stored as null so those flags stay unset on
                            // the object; Priority stays null when the table has no Priority
                            // column.
                            comObjectInstance = new ComObjectInstanceData()
                            {
                                ComObjectRefId = comObjectRefId,
                                ChannelName = channelName,
                                Number = (uint)number,
                                Text = text,
                                FunctionText = functionText,
                                Description = description,
                                Size = size,
                                Priority = priorityColumn != null ? priority : null,
                            
                                ReadFlagForSerialization = !string.IsNullOrEmpty(readFlag) ? readFlag : null,
                                WriteFlagForSerialization = !string.IsNullOrEmpty(writeFlag) ? writeFlag : null,
                                ReadOnInitFlagForSerialization = !string.IsNullOrEmpty(readOnInitFlag) ? readOnInitFlag : null,
                                TransmitFlagForSerialization = !string.IsNullOrEmpty(transmitFlag) ? transmitFlag : null,
                                UpdateFlagForSerialization = !string.IsNullOrEmpty(updateFlag) ? updateFlag : null,  
                                CommunicationFlagForSerialization = !string.IsNullOrEmpty(commFlag) ? commFlag : null,
                            };
                            moduleInstance.AddComObjectInstanceRefData(comObjectInstance);
                        }
                    }
                    else
                    {                     
                        // Same matching by Number, among the objects attached directly to the
                        // device.
                        comObjectInstance = device.ComObjectInstances.FirstOrDefault(a => a.Number == number);
                        if (comObjectInstance == null)
                        {
                            comObjectInstance = new ComObjectInstanceData()
                            {
                                ComObjectRefId = comObjectRefId,
                                ChannelName = channelName,
                                Number = (uint)number,
                                Text = text,
                                FunctionText = functionText,
                                Description = description,
                                Size = size,
                                Priority = priorityColumn != null ? priority : null,

                                ReadFlagForSerialization = !string.IsNullOrEmpty(readFlag) ? readFlag : null,
                                WriteFlagForSerialization = !string.IsNullOrEmpty(writeFlag) ? writeFlag : null,
                                ReadOnInitFlagForSerialization = !string.IsNullOrEmpty(readOnInitFlag) ? readOnInitFlag : null,
                                TransmitFlagForSerialization = !string.IsNullOrEmpty(transmitFlag) ? transmitFlag : null,
                                UpdateFlagForSerialization = !string.IsNullOrEmpty(updateFlag) ? updateFlag : null,
                                CommunicationFlagForSerialization = !string.IsNullOrEmpty(commFlag) ? commFlag : null,
                            };
                            device.AddComObjectInstanceRefData(comObjectInstance);
                        }
                    }

                    // Group addresses are processed for every resolved row, including rows that
                    // matched an existing object, so repeated rows add further connectors to that
                    // object.
                    if (!string.IsNullOrEmpty(groupAddresses))
                    {
                        try
                        {
                            // Every entry is parsed before any group address is created, because
                            // ToArray runs ParseGroupAddress over the whole list first; one bad
                            // entry therefore throws before the installation is changed for this
                            // row.
                            ushort[] ga = groupAddresses.Split(GroupAddressListSeparators, StringSplitOptions.RemoveEmptyEntries).Select(ParseGroupAddress).ToArray();
                            // The first address in the list becomes the Send connector and every
                            // later one a Receive connector; a list of three addresses gives one
                            // Send and two Receive.
                            bool isSend = true;
                            foreach (ushort address in ga)
                            {
                                // Group addresses are shared per installation and matched by
                                // numeric address. A new one gets a local id, and an existing one
                                // without an id gets one here, so the connector can always refer
                                // to it by id.
                                GroupAddressData groupAddress = installation.GroupAddresses.FirstOrDefault(a => a.Address == address);
                                if (groupAddress == null)
                                {
                                    groupAddress = new GroupAddressData(address) { Id = CreateLocalId() };
                                    installation.AddGroupAddress(groupAddress);
                                }
                                else if (groupAddress.Id == null)
                                {
                                    groupAddress.Id = CreateLocalId();
                                }

                                if (isSend)
                                {
                                    comObjectInstance.AddConnector(new Send() { GroupAddressRefId = groupAddress.Id });
                                    isSend = false;
                                }
                                else
                                {
                                    comObjectInstance.AddConnector(new Receive() { GroupAddressRefId = groupAddress.Id });
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure in this block is rethrown as a plain Exception whose
                            // message names the column, the formatted resource text with the raw
                            // address list, and the original message on a new line.
                            string message = string.Format(Resources.ConvertError_GroupAddress, groupAddresses);
                            throw new Exception($"GroupObjects.GroupAddresses {message}{Environment.NewLine}" + ex.Message);
                        }
                    }
                }
            }
        }

        #endregion
    }
}
