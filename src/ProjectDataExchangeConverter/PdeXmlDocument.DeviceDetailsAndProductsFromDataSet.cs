/*
 * Reads the IPConfig, Channel and Product tables of a DataSet into a ProjectData model, and holds
 * the lenient cell parsers those readers use. The IP and channel readers share one flow: take the
 * project's first installation and its topology, creating either when absent, index existing
 * devices by Id, then for each row find the device by Id or else by individual address. When the
 * address is used, any missing area, line, segment or device is created. The parsers treat null,
 * DBNull and an empty string as absent, so a missing column and an empty cell give the same
 * result.
 */
using Lorvinor.EtsApps.AppFramework.Model;
using Lorvinor.Ets4Addins.ProjectDataExchange.XmlData;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data;
using log4net;
using System.Text.RegularExpressions;
using System.Globalization;
using Ionic.Zip;

namespace ProjectDataExchangeConverter
{
    /// <summary>
    /// Represents the PDE XML document with the required capabilities to process any relevant data.
    /// </summary>
    public partial class PdeXmlDocument
    {
        /// <summary>
        /// Transforms IP configs from a given data set and project data container.
        /// </summary>
        /// <param name="context">Transformation context.</param>
        /// <param name="dataSet">Source data set.</param>
        /// <param name="project">Destination product data container.</param>
        private static void TransformIPConfigsFromDataSet(TransformFromDataSetContext context, DataSet dataSet, ProjectData project)
        {
            // A DataSet without an IPConfig table leaves the project untouched.
            DataTable dataTable;
            if ((dataTable = dataSet.Tables["IPConfig"]) == null)
                return;
            // A column lookup by name returns null when the table lacks that column, so every
            // column below is optional and each read is guarded.
            DataColumn deviceIdColumn = dataTable.Columns["DeviceId"];
            DataColumn deviceAddressColumn = dataTable.Columns["DeviceAddress"];
            DataColumn deviceLineSegmentNumberColumn = dataTable.Columns["DeviceLineSegmentNumber"];
            DataColumn deviceNameColumn = dataTable.Columns["DeviceName"];
            DataColumn assignColumn = dataTable.Columns["Assign"];
            DataColumn ipAddressColumn = dataTable.Columns["IpAddress"];
            DataColumn defaultGatewayColumn = dataTable.Columns["DefaultGateway"];
            DataColumn subnetMaskColumn = dataTable.Columns["SubnetMask"];
            DataColumn macAddressColumn = dataTable.Columns["MacAddress"];
            // Only the first installation is used. When none exists one is created, so the
            // topology below always has an owner.
            InstallationData installationData = project.Installations.FirstOrDefault();
            if (installationData == null)
            {
                installationData = new InstallationData();
                // The new installation's Id is the project Id with "-0" appended, for example
                // "P-12" becomes "P-12-0". Without a project Id the installation keeps its default
                // Id.
                if (project.ProjectInformation != null && project.ProjectInformation.ProjectId != null)
                    installationData.Id = project.ProjectInformation.ProjectId + "-0";
                project.AddInstallation(installationData);
            }
            // The topology is created on demand, so the address fallback below always has a
            // container in which to add areas and lines.
            TopologyData topologyData = installationData.TopologyData;
            if (topologyData == null)
            {
                topologyData = new TopologyData();
                installationData.TopologyData = topologyData;
            }
            // The map stays null when there is no DeviceId column, so every row then falls back to
            // address lookup.
            Dictionary<string, DeviceInstanceData> idToDevice = null;
            if (deviceIdColumn != null)
            {
                idToDevice = new Dictionary<string, DeviceInstanceData>();
                foreach (AreaData area in topologyData.Areas)
                {
                    foreach (LineData line in area.Lines)
                    {
                        // A line's devices are gathered from both the line itself and each of its
                        // segments, so one map covers the whole tree.
                        foreach (DeviceInstanceData device in line.Devices.Concat(line.Segments.SelectMany(s => s.Devices)))
                        {
                            // Devices with an empty Id cannot be found by Id. Dictionary.Add
                            // throws ArgumentException when an Id repeats anywhere in the
                            // topology, which ends the transform.
                            if (!string.IsNullOrEmpty(device.Id))
                                idToDevice.Add(device.Id, device);
                        }
                    }
                }
                // Unassigned devices can be matched by Id but are never reached by the address
                // fallback, which only walks areas and lines.
                foreach (DeviceInstanceData unassignedDevice in topologyData.UnassignedDevices)
                {
                    if (!string.IsNullOrEmpty(unassignedDevice.Id))
                        idToDevice.Add(unassignedDevice.Id, unassignedDevice);
                }
            }
            // Rows are handled in table order, so when several rows resolve to the same device,
            // the last one's settings remain.
            foreach (DataRow row in dataTable.Rows.Cast<DataRow>())
            {
                // With emptyAsNull set, an empty cell gives null, which the Id test below treats
                // the same as a missing column.
                string id = deviceIdColumn != null ? ParseString(row[deviceIdColumn], true) : null;
                string participantAddress = ParseString(deviceAddressColumn != null ? row[deviceAddressColumn] : null, true);
                // The address is parsed only when present; the pair is null when there is no
                // address, and either item may be null when the text cannot be read.
                Tuple<byte?, byte?> individualAddress = string.IsNullOrEmpty(participantAddress) ? null : ParseIndividualAddress(participantAddress);
                // A missing column or empty cell parses to 0, which places the device on the line
                // rather than in a segment. The cast to byte keeps only the low eight bits unless
                // checked arithmetic is on.
                byte lineSegmentNumber = (byte)ParseInt(deviceLineSegmentNumberColumn != null ? row[deviceLineSegmentNumberColumn] : null);
                string deviceName = deviceNameColumn != null ? ParseString(row[deviceNameColumn], true) : null;
                string assign = assignColumn != null ? ParseString(row[assignColumn], true) : null;
                string ipAddress = ipAddressColumn != null ? ParseString(row[ipAddressColumn], true) : null;
                string defaultGateway = defaultGatewayColumn != null ? ParseString(row[defaultGatewayColumn], true) : null;
                string subnetMask = subnetMaskColumn != null ? ParseString(row[subnetMaskColumn], true) : null;
                string macAddress = macAddressColumn != null ? ParseString(row[macAddressColumn], true) : null;

                DeviceInstanceData deviceInstanceData = null;

                // Locate device by Id attribute.
                if (id == null || idToDevice == null || !idToDevice.TryGetValue(id, out deviceInstanceData))
                {
                    // Optionally attempt to use participant address.
                    if (participantAddress != null && individualAddress != null && individualAddress.Item1 != null && individualAddress.Item2 != null)
                    {
                        byte areaNumber = (byte)(individualAddress.Item1.Value >> 4);
                        byte lineNumber = (byte)(individualAddress.Item1.Value & 15);
                        // Each level is looked up first and created only when absent, so repeated
                        // rows for one address share the same area, line and device.
                        AreaData area = topologyData.FindArea(areaNumber);
                        if (area == null)
                        {
                            area = new AreaData(areaNumber);
                            topologyData.AddArea(area);
                        }
                        LineData line = area.FindLine(lineNumber);
                        if (line == null)
                        {
                            // A line created here gets the default medium type and a zero third
                            // argument, since the IP table provides neither.
                            line = new LineData(lineNumber, default(MediumTypeNumber), 0);
                            area.AddLine(line);
                        }
                        // A nonzero segment number files the device under that segment of the
                        // line. Zero files it directly on the line.
                        if (lineSegmentNumber != 0)
                        {
                            SegmentData segmentData = line.FindSegment(lineSegmentNumber);
                            if (segmentData == null)
                            {
                                segmentData = new SegmentData(lineSegmentNumber, default(MediumTypeNumber), 0);
                                line.AddSegment(segmentData);
                            }
                            // The device is matched by the second address byte within the chosen
                            // segment. When it is new, it is created from that number alone, with
                            // no name or product data.
                            deviceInstanceData = segmentData.FindDevice(individualAddress.Item2.Value);
                            if (deviceInstanceData == null)
                            {
                                deviceInstanceData = new DeviceInstanceData(individualAddress.Item2.Value);
                                segmentData.AddDevice(deviceInstanceData);
                            }
                        }
                        else
                        {
                            deviceInstanceData = line.FindDevice(individualAddress.Item2.Value);
                            if (deviceInstanceData == null)
                            {
                                deviceInstanceData = new DeviceInstanceData(individualAddress.Item2.Value);
                                line.AddDevice(deviceInstanceData);
                            }
                        }
                    }
                }
                // Rows whose device is neither found by Id nor given a complete address are
                // dropped without error.
                if (deviceInstanceData != null)
                {
                    // A new IPConfigData replaces any earlier one on the device, rather than
                    // merging with it field by field.
                    var ipConfigData = new IPConfigData
                    {
                        Assign = assign,
                        DefaultGateway = defaultGateway,
                        IpAddress = ipAddress,
                        SubnetMask = subnetMask,
                        MacAddress = macAddress,
                    };

                    deviceInstanceData.IpConfig = ipConfigData;
                }
            }
        }

        /// <summary>
        /// Transforms channels from a data to a project container.
        /// </summary>
        /// <param name="context">Transformation context.</param>
        /// <param name="dataSet">Source data set.</param>
        /// <param name="project">Destination product data container.</param>
        private static void TransformChannelsFromDataSet(TransformFromDataSetContext context, DataSet dataSet, ProjectData project)
        {
            // Returns without change when the DataSet has no Channel table.
            DataTable dataTable;
            if ((dataTable = dataSet.Tables["Channel"]) == null)
                return;
            DataColumn deviceIdColumn = dataTable.Columns["DeviceId"];
            DataColumn idColumn = dataTable.Columns["Id"];
            DataColumn deviceAddressColumn = dataTable.Columns["DeviceAddress"];
            DataColumn deviceLineSegmentNumberColumn = dataTable.Columns["DeviceLineSegmentNumber"];
            DataColumn deviceNameColumn = dataTable.Columns["DeviceName"];
            DataColumn manufacturerColumn = dataTable.Columns["Manufacturer"];
            DataColumn orderNumberColumn = dataTable.Columns["OrderNumber"];
            DataColumn productColumn = dataTable.Columns["Product"];
            DataColumn applicationProgramColumn = dataTable.Columns["ApplicationProgram"];
            DataColumn templateDeviceNameColumn = dataTable.Columns["TemplateDeviceName"];
            DataColumn channelNameColumn = dataTable.Columns["ChannelName"];
            DataColumn groupAddressesColumn = dataTable.Columns["GroupAddresses"];

            // This uses the same first-installation and topology setup as the IP reader, so both
            // readers add to one shared tree.
            InstallationData installationData = project.Installations.FirstOrDefault();
            if (installationData == null)
            {
                installationData = new InstallationData();
                if (project.ProjectInformation != null && project.ProjectInformation.ProjectId != null)
                    installationData.Id = project.ProjectInformation.ProjectId + "-0";
                project.AddInstallation(installationData);
            }
            TopologyData topologyData = installationData.TopologyData;
            if (topologyData == null)
            {
                topologyData = new TopologyData();
                installationData.TopologyData = topologyData;
            }
            // This is the same Id index as in the IP reader, with the same failure on a repeated
            // device Id.
            Dictionary<string, DeviceInstanceData> idToDevice = null;
            if (deviceIdColumn != null)
            {
                idToDevice = new Dictionary<string, DeviceInstanceData>();
                foreach (AreaData area in topologyData.Areas)
                {
                    foreach (LineData line in area.Lines)
                    {
                        foreach (DeviceInstanceData device in line.Devices.Concat(line.Segments.SelectMany(s => s.Devices)))
                        {
                            if (!string.IsNullOrEmpty(device.Id))
                                idToDevice.Add(device.Id, device);
                        }
                    }
                }
                foreach (DeviceInstanceData unassignedDevice in topologyData.UnassignedDevices)
                {
                    if (!string.IsNullOrEmpty(unassignedDevice.Id))
                        idToDevice.Add(unassignedDevice.Id, unassignedDevice);
                }
            }
            foreach (DataRow row in dataTable.Rows.Cast<DataRow>())
            {
                string id = deviceIdColumn != null ? ParseString(row[deviceIdColumn], true) : null;
                // The channel Id is read, but the matching below uses only the device Id and the
                // address.
                string channelId = idColumn != null ? ParseString(row[idColumn], true) : null;
                string participantAddress = ParseString(deviceAddressColumn != null ? row[deviceAddressColumn] : null, true);
                // When there is no address text, the pair is null and the address fallback is
                // skipped.
                Tuple<byte?, byte?> individualAddress = string.IsNullOrEmpty(participantAddress) ? null : ParseIndividualAddress(participantAddress);
                // The segment number follows the same rule as in the IP reader: 0 means the device
                // sits on the line itself.
                byte lineSegmentNumber = (byte)ParseInt(deviceLineSegmentNumberColumn != null ? row[deviceLineSegmentNumberColumn] : null);
                string deviceName = deviceNameColumn != null ? ParseString(row[deviceNameColumn], true) : null;
                string manufacturer = manufacturerColumn != null ? ParseString(row[manufacturerColumn], true) : null;
                string orderNumber = orderNumberColumn != null ? ParseString(row[orderNumberColumn], true) : null;
                string product = productColumn != null ? ParseString(row[productColumn], true) : null;
                string application = applicationProgramColumn != null ? ParseString(row[applicationProgramColumn], true) : null;
                string templateDeviceName = templateDeviceNameColumn != null ? ParseString(row[templateDeviceNameColumn], true) : null;
                if (channelNameColumn != null)
                    ParseString(row[channelNameColumn], true);
                string groupAddresses = groupAddressesColumn != null ? ParseString(row[groupAddressesColumn], true) : null;
                // Unlike the IP reader, a device created here gets its name, manufacturer, order
                // number, product, application and template from the row. Devices found by Id or
                // by address keep their existing values.
                DeviceInstanceData deviceInstanceData = null;

                // Locate device by Id attribute.
                if (id == null || idToDevice == null || !idToDevice.TryGetValue(id, out deviceInstanceData))
                {
                    // Optionally attempt to use participant address.
                    if (participantAddress != null && individualAddress != null && individualAddress.Item1 != null && individualAddress.Item2 != null)
                    {
                        byte areaNumber = (byte)(individualAddress.Item1.Value >> 4);
                        byte lineNumber = (byte)(individualAddress.Item1.Value & 15);
                        AreaData area = topologyData.FindArea(areaNumber);
                        if (area == null)
                        {
                            area = new AreaData(areaNumber);
                            topologyData.AddArea(area);
                        }
                        LineData line = area.FindLine(lineNumber);
                        if (line == null)
                        {
                            line = new LineData(lineNumber, default(MediumTypeNumber), 0);
                            area.AddLine(line);
                        }
                        // Both branches build the device the same way and differ only in whether
                        // it is added to a segment or to the line.
                        if (lineSegmentNumber != 0)
                        {
                            SegmentData segmentData = line.FindSegment(lineSegmentNumber);
                            if (segmentData == null)
                            {
                                segmentData = new SegmentData(lineSegmentNumber, default(MediumTypeNumber), 0);
                                line.AddSegment(segmentData);
                            }
                            deviceInstanceData = segmentData.FindDevice(individualAddress.Item2.Value);
                            if (deviceInstanceData == null)
                            {
                                // The manufacturer cell may begin with a numeric Id. For "83 Acme"
                                // the leading digits give 83.
                                ushort manufacturerId = 0;
                                if (manufacturer != null)
                                {
                                    int startIndex = 0;
                                    // This loop counts the leading digit characters. For "Acme" it
                                    // stops at 0, and for "0083x" it stops at 4.
                                    while (startIndex < manufacturer.Length && char.IsDigit(manufacturer[startIndex]))
                                        ++startIndex;
                                    // ushort.Parse throws OverflowException for a digit run above
                                    // 65535, such as "70000".
                                    if (startIndex > 0)
                                        manufacturerId = ushort.Parse(manufacturer.Substring(0, startIndex));
                                    // When there are no leading digits, or they parse to 0, the
                                    // whole text is resolved through ParseManufacturer with the
                                    // context's converter and 0 as the fallback.
                                    if (manufacturerId == 0)
                                        manufacturerId = (ushort)ParseManufacturer(manufacturer, 0, context.ManufacturerIdConverter);
                                }
                                // The device number is the second address byte. The remaining
                                // properties come straight from this row's cells, which may be
                                // null.
                                deviceInstanceData = new DeviceInstanceData(individualAddress.Item2.Value)
                                {
                                    Name = deviceName,
                                    ManufacturerID = manufacturerId,
                                    OrderNumber = orderNumber,
                                    ProductName = product,
                                    ApplicationName = application
                                };

                                // Attempt to locate the template device.
                                if (!string.IsNullOrEmpty(templateDeviceName))
                                {
                                    // Templates are shared by exact, case-sensitive name, so later
                                    // rows naming the same template reuse the first one created.
                                    TemplateDeviceData templateDeviceData = project.TemplateDevices.FirstOrDefault(a => a.Name == templateDeviceName);
                                    if (templateDeviceData == null)
                                    {
                                        // A new template gets a fresh local Id, and that Id is
                                        // what the device reference points to.
                                        templateDeviceData = new TemplateDeviceData
                                        {
                                            Id = CreateLocalId(),
                                            Name = templateDeviceName,
                                            ManufacturerRefId = string.Format("M-{0:X4}", manufacturerId),
                                        };
                                        project.AddTemplateDeviceData(templateDeviceData);
                                    }
                                    // The device links to the template only through its Id, so the
                                    // template must stay in the project's TemplateDevices.
                                    deviceInstanceData.TemplateDeviceRefData = new TemplateDeviceRefData() { RefId = templateDeviceData.Id };
                                }

                                // The device is added only after it is fully built, so a later
                                // FindDevice for the same address returns this populated instance.
                                segmentData.AddDevice(deviceInstanceData);
                            }
                        }
                        else
                        {
                            // With segment number 0, the device is found or created directly on
                            // the line, using the same manufacturer and template rules as the
                            // segment branch.
                            deviceInstanceData = line.FindDevice(individualAddress.Item2.Value);
                            if (deviceInstanceData == null)
                            {
                                // The manufacturer is resolved as above: leading digits first,
                                // then ParseManufacturer when they give 0.
                                ushort manufacturerId = 0;
                                if (manufacturer != null)
                                {
                                    int startIndex = 0;
                                    while (startIndex < manufacturer.Length && char.IsDigit(manufacturer[startIndex]))
                                        ++startIndex;
                                    if (startIndex > 0)
                                        manufacturerId = ushort.Parse(manufacturer.Substring(0, startIndex));
                                    if (manufacturerId == 0)
                                        manufacturerId = (ushort)ParseManufacturer(manufacturer, 0, context.ManufacturerIdConverter);
                                }
                                // Same construction as in the segment branch, from the same row
                                // values.
                                deviceInstanceData = new DeviceInstanceData(individualAddress.Item2.Value)
                                {
                                    Name = deviceName,
                                    ManufacturerID = manufacturerId,
                                    OrderNumber = orderNumber,
                                    ProductName = product,
                                    ApplicationName = application
                                };

                                // Attempt to locate the template device.
                                if (!string.IsNullOrEmpty(templateDeviceName))
                                {
                                    // The template is looked up and shared by exact name, as in
                                    // the segment branch.
                                    TemplateDeviceData templateDeviceData = project.TemplateDevices.FirstOrDefault(a => a.Name == templateDeviceName);
                                    if (templateDeviceData == null)
                                    {
                                        templateDeviceData = new TemplateDeviceData
                                        {
                                            Id = CreateLocalId(),
                                            Name = templateDeviceName,
                                            ManufacturerRefId = string.Format("M-{0:X4}", manufacturerId),
                                        };
                                        project.AddTemplateDeviceData(templateDeviceData);
                                    }
                                    deviceInstanceData.TemplateDeviceRefData = new TemplateDeviceRefData() { RefId = templateDeviceData.Id };
                                }

                                // Adding the device to the line makes it visible to later rows
                                // that give the same address with segment 0.
                                line.AddDevice(deviceInstanceData);
                            }
                        }
                    }
                }

                // Group links are added to any resolved device, whether it was found by Id, found
                // by address, or just created.
                if (deviceInstanceData != null && !string.IsNullOrEmpty(groupAddresses))
                {
                    // Each regex match describes one group object: its number in the "number"
                    // group and its address list in the "addresses" group. Every match adds a
                    // separate ComObjectInstanceData.
                    foreach (Match match in DeviceGroupObjectRegex.Matches(groupAddresses))
                    {
                        // This conversion sits outside the try below, so a failure here is not
                        // wrapped with the group address message.
                        uint number = Convert.ToUInt32(match.Groups["number"].Value);
                        // The address list is split on the shared separators, and empty pieces are
                        // removed, so doubled separators add no entries.
                        string[] addressList = match.Groups["addresses"].Value.Split(GroupAddressListSeparators, StringSplitOptions.RemoveEmptyEntries);

                        var comObjectInstance = new ComObjectInstanceData();
                        comObjectInstance.Number = number;
                        // The first address of a group object becomes its Send connector. Every
                        // later address becomes a Receive connector.
                        bool isTransmit = true;

                        try
                        {
                            // Select is lazy, so ParseGroupAddress runs inside the try, and a bad
                            // address is reported with the whole cell text.
                            foreach (ushort addr in addressList.Select(ParseGroupAddress))
                            {
                                // Group addresses are matched by numeric value within the
                                // installation. An address used by several devices resolves to one
                                // shared entry.
                                GroupAddressData groupAddressData = installationData.GroupAddresses.FirstOrDefault(a => a.Address == addr);
                                if (groupAddressData == null)
                                {
                                    groupAddressData = new GroupAddressData(addr) { Id = CreateLocalId() };
                                    installationData.AddGroupAddress(groupAddressData);
                                }
                                else if (groupAddressData.Id == null)
                                {
                                    // An existing entry without an Id is given one here, because
                                    // connectors refer to group addresses only by Id.
                                    groupAddressData.Id = CreateLocalId();
                                }

                                // For example, addresses "1/2/3" and "1/2/4" give one Send to the
                                // first and one Receive to the second.
                                if (isTransmit)
                                {
                                    comObjectInstance.AddConnector(new Send() { GroupAddressRefId = groupAddressData.Id });
                                    isTransmit = false;
                                }
                                else
                                {
                                    // Any address after the first links as Receive, so order
                                    // within the cell matters.
                                    comObjectInstance.AddConnector(new Receive() { GroupAddressRefId = groupAddressData.Id });
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The wrapped exception keeps only the inner message, prefixed with
                            // "Channel.GroupAddresses" and the resource text filled with the full
                            // cell.
                            string errorMessage = string.Format(Properties.Resources.ConvertError_GroupAddress, groupAddresses);
                            throw new Exception("Channel.GroupAddresses " + errorMessage + Environment.NewLine + ex.Message);
                        }

                        // The group object is attached only after all of its addresses parsed. An
                        // exception leaves it off the device.
                        deviceInstanceData.AddComObjectInstanceRefData(comObjectInstance);
                    }
                }
            }
        }

        /// <summary>
        /// Transforms products from a data to a project container.
        /// </summary>
        /// <param name="context">Transformation context.</param>
        /// <param name="dataSet">Source data set.</param>
        /// <param name="project">Destination product data container.</param>
        private static void TransformProductsFromDataSet(TransformFromDataSetContext context, DataSet dataSet, ProjectData project)
        {
            // Returns without change when the DataSet has no Product table.
            DataTable dataTable;
            if ((dataTable = dataSet.Tables["Product"]) == null)
                return;
            DataColumn hardware2ProgramRefIdColumn = dataTable.Columns["Hardware2ProgramRefId"];
            DataColumn productRefIdColumn = dataTable.Columns["ProductRefId"];
            DataColumn productNameColumn = dataTable.Columns["ProductName"];
            DataColumn orderNumberColumn = dataTable.Columns["OrderNumber"];
            DataColumn manufacturerRefIdColumn = dataTable.Columns["ManufacturerRefId"];
            DataColumn manufacturerIdColumn = dataTable.Columns["ManufacturerId"];
            DataColumn manufacturerNameColumn = dataTable.Columns["ManufacturerName"];
            DataColumn applicationNameColumn = dataTable.Columns["ApplicationName"];
            DataColumn applicationNumberColumn = dataTable.Columns["ApplicationNumber"];
            DataColumn applicationVersionColumn = dataTable.Columns["ApplicationVersion"];
            DataColumn peiProgramNameColumn = dataTable.Columns["PeiProgramName"];
            DataColumn peiProgramNumberColumn = dataTable.Columns["PeiProgramNumber"];
            DataColumn peiProgramVersionColumn = dataTable.Columns["PeiProgramVersion"];
            DataColumn usesPluginsColumn = dataTable.Columns["UsesPlugins"];
            DataColumn requiresExternalSoftwareColumn = dataTable.Columns["RequiresExternalSoftware"];
            DataColumn deviceCounterColumn = dataTable.Columns["DeviceCounter"];
            // Each row becomes one ProductData. Rows are not checked against products already in
            // the project.
            foreach (DataRow row in dataTable.Rows.Cast<DataRow>())
            {
                string hardware2ProgramRefId = hardware2ProgramRefIdColumn != null ? ParseString(row[hardware2ProgramRefIdColumn], true) : null;
                string refProductId = productRefIdColumn != null ? ParseString(row[productRefIdColumn], true) : null;
                string refProductName = productNameColumn != null ? ParseString(row[productNameColumn], true) : null;
                string orderNumber = orderNumberColumn != null ? ParseString(row[orderNumberColumn], true) : null;
                string manufacturerRefId = manufacturerRefIdColumn != null ? ParseString(row[manufacturerRefIdColumn], true) : null;
                // A missing or empty manufacturer Id cell parses to 0, which the steps below treat
                // as unknown.
                int manufacturerId = ParseInt(manufacturerIdColumn != null ? row[manufacturerIdColumn] : null);
                string refManufacturerName = manufacturerNameColumn != null ? ParseString(row[manufacturerNameColumn], true) : null;
                string refApplicationName = applicationNameColumn != null ? ParseString(row[applicationNameColumn], true) : null;
                string refApplicationNumber = applicationNumberColumn != null ? ParseString(row[applicationNumberColumn], true) : null;
                string refApplicationVersion = applicationVersionColumn != null ? ParseString(row[applicationVersionColumn], true) : null;
                string refApplication2Name = peiProgramNameColumn != null ? ParseString(row[peiProgramNameColumn], true) : null;
                string refApplication2Number = peiProgramNumberColumn != null ? ParseString(row[peiProgramNumberColumn], true) : null;
                string refApplication2Version = peiProgramVersionColumn != null ? ParseString(row[peiProgramVersionColumn], true) : null;
                // These stay null when the column is missing or the cell is empty, and become
                // false at construction.
                bool? usesPlugins = usesPluginsColumn != null ? ParseNullableBoolean(row[usesPluginsColumn]) : null;
                bool? requiresExternalSoftware = requiresExternalSoftwareColumn != null ? ParseNullableBoolean(row[requiresExternalSoftwareColumn]) : null;
                // The counter is cast to ushort below, so only its low sixteen bits are kept.
                int deviceCounter = ParseInt(deviceCounterColumn != null ? row[deviceCounterColumn] : null);
                // The manufacturer name is filled in only when the row lacks one: the Id comes
                // from the cell or from the reference, and the name comes from the Id.
                if (string.IsNullOrEmpty(refManufacturerName))
                {
                    ushort result;
                    // The reference's first two characters are skipped and the rest is read as
                    // hex. For example, "M-0053" gives 83, used only when the Id cell gave 0.
                    if (!string.IsNullOrEmpty(manufacturerRefId) && manufacturerId == 0 && ushort.TryParse(manufacturerRefId.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out result))
                        manufacturerId = result;
                    // The two-argument ParseManufacturer receives the Id as decimal text, such as
                    // "83", and returns the name for it.
                    if (manufacturerId != 0)
                        refManufacturerName = ParseManufacturer(string.Format("{0}", manufacturerId), context.ManufacturerIdConverter);
                }
                // This is the reverse direction: a name with no Id is resolved to an Id, with 0 as
                // the fallback.
                if (manufacturerId == 0 && !string.IsNullOrEmpty(refManufacturerName))
                    manufacturerId = (ushort)ParseManufacturer(refManufacturerName, 0, context.ManufacturerIdConverter);
                // A missing reference is rebuilt from the Id as "M-" plus four hex digits. Id 83
                // gives "M-0053".
                if (string.IsNullOrEmpty(manufacturerRefId) && manufacturerId != 0)
                    manufacturerRefId = string.Format("M-{0:X4}", manufacturerId);
                var productData = new ProductData()
                {
                    Hardware2ProgramRefId = hardware2ProgramRefId,
                    ProductRefId = refProductId,
                    ProductName = refProductName,
                    OrderNumber = orderNumber,
                    ManufacturerRefId = manufacturerRefId,
                    ManufacturerId = (ushort)manufacturerId,
                    ManufacturerName = refManufacturerName,
                    ApplicationName = refApplicationName,
                    ApplicationProgramNumber = refApplicationNumber,
                    ApplicationProgramVersion = refApplicationVersion,
                    ApplicationProgram2Name = refApplication2Name,
                    ApplicationProgram2Number = refApplication2Number,
                    ApplicationProgram2Version = refApplication2Version,
                    UsesPlugins = usesPlugins.GetValueOrDefault(),
                    RequiresExternalSoftware = requiresExternalSoftware.GetValueOrDefault(),
                    DeviceCounter = (ushort)deviceCounter,
                };

                // Products are appended in table order.
                project.AddProduct(productData);
            }
        }

        /// <summary>
        /// Returns null for null, DBNull and an empty string. Otherwise it defers to ParseBoolean,
        /// so the caller can tell an absent value from a false one.
        /// </summary>
        internal static bool? ParseNullableBoolean(object value)
        {
            if (value == null)
                return null;
            if (value is DBNull)
                return null;
            // Only exactly "" counts as absent. A string of spaces reaches ParseBoolean and its
            // final conversion.
            if (value is string str && str == "")
                return null;
            return ParseBoolean(value, false);
        }

        internal static bool ParseBoolean(object value, bool @default = false)
        {
            if (value == null)
                return @default;
            if (value is DBNull)
                return @default;
            if (value is bool boolValue)
                return boolValue;
            if (value is string str)
            {
                if (str == "")
                    return @default;
                // Tokens other than "0" and "1" are compared without case. For example, "NEIN" and
                // "-" give false.
                if (str == "0" || str.Equals("falsch", StringComparison.OrdinalIgnoreCase) || str.Equals("no", StringComparison.OrdinalIgnoreCase) || str.Equals("nein", StringComparison.OrdinalIgnoreCase) || str.Equals("-", StringComparison.OrdinalIgnoreCase))
                    return false;
                // For example, "Ja", "YES" and "x" give true.
                if (str == "1" || str.Equals("wahr", StringComparison.OrdinalIgnoreCase) || str.Equals("yes", StringComparison.OrdinalIgnoreCase) || str.Equals("ja", StringComparison.OrdinalIgnoreCase) || str.Equals("x", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            // This converts anything not matched above. "True" and "false" in any case parse, a
            // nonzero number gives true, and text such as "maybe" throws FormatException.
            return Convert.ToBoolean(value);
        }

        /// <summary>
        /// Same rules as ParseInt, except that absent input gives null instead of a default.
        /// </summary>
        internal static int? ParseNullableInt(object value)
        {
            if (value == null)
                return null;
            if (value is DBNull)
                return null;
            if (value is int intValue)
                return intValue;
            if (value is string str)
            {
                if (str == "")
                    return null;
                // Text starting with a digit goes to Convert.ToInt32, which throws FormatException
                // for text such as "12a".
                if (char.IsDigit(str[0]))
                    return Convert.ToInt32(str);
                // A number after spaces or with a sign is read as a number, other text by its length.
                return int.TryParse(str.Trim(), out int number) ? number : str.Trim().Length;
            }
            // Other types are converted by Convert.ToInt32, which rounds fractions to the nearest
            // even integer. For example, 3.5 gives 4, and 2.5 gives 2.
            return Convert.ToInt32(value);
        }

        internal static int ParseInt(object value, int @default = 0)
        {
            if (value == null)
                return @default;
            if (value is DBNull)
                return @default;
            if (value is int intValue)
                return intValue;
            if (value is string str)
            {
                if (str == "")
                    return @default;
                // A leading digit sends the text to strict conversion, so "7" gives 7, while " 7"
                // or "-7" go on to the TryParse below.
                if (char.IsDigit(str[0]))
                    return Convert.ToInt32(str);
                // A number after spaces or with a sign is read as a number, other text by its length.
                return int.TryParse(str.Trim(), out int number) ? number : str.Trim().Length;
            }
            // Non-string, non-int values such as long or double are converted here, and an
            // out-of-range value throws OverflowException.
            return Convert.ToInt32(value);
        }

        /// <summary>
        /// Returns null for null and DBNull. Otherwise it returns the text with trailing spaces
        /// removed.
        /// </summary>
        private static string ParseString(object value, bool emptyAsNull)
        {
            if (value == null)
                return null;
            if (value is DBNull)
                return null;
            if (value is string str)
            {
                // Only an exactly empty string becomes null. "   " is trimmed below to "", which
                // is then returned.
                if (str == "" && emptyAsNull)
                    return null;
                // Only trailing space characters are removed. Leading spaces, tabs and line breaks
                // are kept.
                return str.TrimEnd(' ');
            }
            // Non-string values use ToString, so a number such as 5 gives "5".
            return value.ToString().TrimEnd(' ');
        }

        private static T ParseEnum<T>(object value, T @default, AdaptableEnumTextConverter converter)
        {
            if (value == null)
                return @default;
            if (value is DBNull)
                return @default;
            // A cell already holding a T is returned without going through the converter.
            if (value is T typedValue)
                return typedValue;
            if (value is string name)
            {
                if (name == "")
                    return @default;
                // The converter maps external text to an internal name before parsing, and is
                // skipped when null.
                if (converter != null)
                    name = converter.ExternalToInternal(name);
                // Enum.Parse is case-sensitive here, also accepts numeric text and comma-separated
                // names, and throws ArgumentException for an unknown name.
                return (T)Enum.Parse(typeof(T), name);
            }
            // This is reached only for values that are neither absent, of type T, nor a string.
            // The message lists every name of T.
            throw new FormatException(string.Format(Properties.Resources.ConvertError_Enum, value, typeof(T).Name, string.Join(", ", Enum.GetNames(typeof(T)))));
        }

        /// <summary>
        /// Builds the start address of a group range from one or two numeric parts: the first is
        /// shifted left by 11 and the second by 8.
        /// </summary>
        private static ushort ParseGroupRangeAddress(string data)
        {
            string[] parts = data.Split(GroupAddressSeparators, StringSplitOptions.RemoveEmptyEntries);
            // For example, parts 3 and 2 give 3<<11 | 2<<8, which is 6144 | 512 = 6656.
            if (parts.Length == 2)
                return (ushort)(Convert.ToUInt16(parts[0]) << 11 | Convert.ToUInt16(parts[1]) << 8);
            // A single part gives only the top value. For example, 3 gives 6144.
            if (parts.Length == 1)
                return (ushort)(Convert.ToUInt16(parts[0]) << 11);
            // Three or more parts, or none at all, throw FormatException with the input text.
            throw new FormatException(string.Format(Properties.Resources.ConvertError_GroupRange, data));
        }

        /// <summary>
        /// Reads two numbers joined by a dash. For example, "100-200" gives the pair (100, 200),
        /// and the order of the two values is not checked.
        /// </summary>
        private static Tuple<ushort, ushort> ParseFreeGroupRange(string data)
        {
            // Splitting on every dash means "1-2-3" gives three parts, and "-5" gives an empty
            // first part.
            string[] parts = data.Split('-');
            // Each part must convert to ushort. Empty or non-numeric text throws from
            // Convert.ToUInt16.
            if (parts.Length == 2)
                return Tuple.Create(Convert.ToUInt16(parts[0]), Convert.ToUInt16(parts[1]));
            throw new FormatException(string.Format(Properties.Resources.ConvertError_GroupRange, data));
        }
    }
}
