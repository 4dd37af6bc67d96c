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
            // Only the first installation is used, and one is created when the project has none,
            // so IP settings always have a topology to attach to.
            DataTable dataTable;
            if ((dataTable = dataSet.Tables["IPConfig"]) == null)
                return;
            DataColumn dataColumn1 = dataTable.Columns["DeviceId"];
            DataColumn dataColumn2 = dataTable.Columns["DeviceAddress"];
            DataColumn dataColumn3 = dataTable.Columns["DeviceLineSegmentNumber"];
            DataColumn dataColumn4 = dataTable.Columns["DeviceName"];
            DataColumn dataColumn6 = dataTable.Columns["Assign"];
            DataColumn dataColumn7 = dataTable.Columns["IpAddress"];
            DataColumn dataColumn8 = dataTable.Columns["DefaultGateway"];
            DataColumn dataColumn9 = dataTable.Columns["SubnetMask"];
            DataColumn dataColumn10 = dataTable.Columns["MacAddress"];
            InstallationData installationData = project.Installations.FirstOrDefault<InstallationData>();
            if (installationData == null)
            {
                installationData = new InstallationData();
                // The installation Id is derived from the project Id with a "-0" suffix, e.g.
                // project "P-1234" gives "P-1234-0"; without a project Id it is left unset.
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
            // The Id lookup is built only when the table has a DeviceId column, so rows never look
            // for an Id that cannot be read.
            Dictionary<string, DeviceInstanceData> dictionary = null;
            if (dataColumn1 != null)
            {
                dictionary = new Dictionary<string, DeviceInstanceData>();
                foreach (AreaData area in topologyData.Areas)
                {
                    foreach (LineData line in area.Lines)
                    {
                        // Devices placed directly on a line and devices inside its segments go
                        // into the same lookup, so an Id finds a device at either level.
                        foreach (DeviceInstanceData device in line.Devices.Concat(line.Segments.SelectMany(s => s.Devices)))
                        {
                            // Dictionary.Add throws ArgumentException when two devices share a
                            // non-empty Id, and that aborts the whole transform; devices with a
                            // null or empty Id are skipped and can only be found by address.
                            if (!string.IsNullOrEmpty(device.Id))
                                dictionary.Add(device.Id, device);
                        }
                    }
                }
                foreach (DeviceInstanceData unassignedDevice in topologyData.UnassignedDevices)
                {
                    if (!string.IsNullOrEmpty(unassignedDevice.Id))
                        dictionary.Add(unassignedDevice.Id, unassignedDevice);
                }
            }
            foreach (DataRow row in dataTable.Rows.Cast<DataRow>())
            {
                string id = dataColumn1 != null ? PdeXmlDocument.ParseString(row[dataColumn1], true) : (string)null;
                string participantAddress = PdeXmlDocument.ParseString(dataColumn2 != null ? row[dataColumn2] : (object)null, true);
                // The address is parsed only when present; the tuple is null when there is no
                // address, and either item may be null when the text cannot be read.
                Tuple<byte?, byte?> tuple = string.IsNullOrEmpty(participantAddress) ? (Tuple<byte?, byte?>)null : PdeXmlDocument.ParseIndividualAddress(participantAddress);
                // A missing or empty segment column gives 0, which places the device on the line
                // itself. The int is cut to a byte, so 256 becomes 0 and 257 becomes 1.
                byte b = (byte)PdeXmlDocument.ParseInt(dataColumn3 != null ? row[dataColumn3] : (object)null);
                string str1 = dataColumn4 != null ? PdeXmlDocument.ParseString(row[dataColumn4], true) : (string)null;
                string str2 = dataColumn6 != null ? PdeXmlDocument.ParseString(row[dataColumn6], true) : (string)null;
                string str3 = dataColumn7 != null ? PdeXmlDocument.ParseString(row[dataColumn7], true) : (string)null;
                string str4 = dataColumn8 != null ? PdeXmlDocument.ParseString(row[dataColumn8], true) : (string)null;
                string str5 = dataColumn9 != null ? PdeXmlDocument.ParseString(row[dataColumn9], true) : (string)null;
                string mac = dataColumn10 != null ? PdeXmlDocument.ParseString(row[dataColumn10], true) : (string)null;

                DeviceInstanceData deviceInstanceData = null;

                // Locate device by Id attribute.
                if (id == null || dictionary == null || !dictionary.TryGetValue(id, out deviceInstanceData))
                {
                    // Optionally attempt to use participant address.
                    if (participantAddress != null && tuple != null && (tuple.Item1 != null && tuple.Item2 != null))
                    {
                        // The first address byte holds the area in its high nibble and the line in
                        // its low nibble, e.g. 0x12 gives area 1 and line 2.
                        byte item1 = (byte)((uint)tuple.Item1.Value >> 4);
                        byte num2 = (byte)((int)tuple.Item1.Value & 15);
                        // Missing areas, lines and segments are created on demand, so a row can
                        // build topology that the project did not declare before.
                        AreaData area = topologyData.FindArea(item1);
                        if (area == null)
                        {
                            area = new AreaData(item1);
                            topologyData.AddArea(area);
                        }
                        LineData line = area.FindLine(num2);
                        if (line == null)
                        {
                            // New lines and segments get the default medium and a zero second
                            // argument because the row carries neither.
                            line = new LineData(num2, default(MediumTypeNumber), 0UL);
                            area.AddLine(line);
                        }
                        // Segment number 0 means the device belongs to the line itself rather than
                        // to a segment.
                        if (b != (byte)0)
                        {
                            SegmentData segmentData = line.FindSegment(b);
                            if (segmentData == null)
                            {
                                segmentData = new SegmentData(b, default(MediumTypeNumber), 0UL);
                                line.AddSegment(segmentData);
                            }
                            deviceInstanceData = segmentData.FindDevice(tuple.Item2.Value);
                            if (deviceInstanceData == null)
                            {
                                // A device that is not found at this address is created bare. This
                                // table holds no product data, unlike the Channel table.
                                deviceInstanceData = new DeviceInstanceData(tuple.Item2.Value);
                                segmentData.AddDevice(deviceInstanceData);
                            }
                        }
                        else
                        {
                            deviceInstanceData = line.FindDevice(tuple.Item2.Value);
                            if (deviceInstanceData == null)
                            {
                                deviceInstanceData = new DeviceInstanceData(tuple.Item2.Value);
                                line.AddDevice(deviceInstanceData);
                            }
                        }
                    }
                }
                // Rows that match no device by Id or by address are dropped without an error.
                if (deviceInstanceData != null)
                {
                    var ipConfigData = new IPConfigData
                    {
                        Assign = str2,
                        DefaultGateway = str4,
                        IpAddress = str3,
                        SubnetMask = str5,
                        MacAddress = mac,
                    };

                    // Each matching row replaces the device's IP configuration, so when several
                    // rows hit one device, the last row wins.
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
            DataTable dataTable;
            if ((dataTable = dataSet.Tables["Channel"]) == null)
                return;
            DataColumn dataColumn1 = dataTable.Columns["DeviceId"];
            DataColumn dataColumn2 = dataTable.Columns["Id"];
            DataColumn dataColumn3 = dataTable.Columns["DeviceAddress"];
            DataColumn dataColumn4 = dataTable.Columns["DeviceLineSegmentNumber"];
            DataColumn dataColumn5 = dataTable.Columns["DeviceName"];
            DataColumn dataColumn6 = dataTable.Columns["Manufacturer"];
            DataColumn dataColumn7 = dataTable.Columns["OrderNumber"];
            DataColumn dataColumn8 = dataTable.Columns["Product"];
            DataColumn dataColumn9 = dataTable.Columns["ApplicationProgram"];
            DataColumn dataColumn10 = dataTable.Columns["TemplateDeviceName"];
            DataColumn dataColumn11 = dataTable.Columns["ChannelName"];
            DataColumn dataColumn12 = dataTable.Columns["GroupAddresses"];

            // Same installation and topology bootstrap as for IP settings, so either table can be
            // read first.
            InstallationData installationData = project.Installations.FirstOrDefault<InstallationData>();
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
            Dictionary<string, DeviceInstanceData> dictionary = null;
            if (dataColumn1 != null)
            {
                dictionary = new Dictionary<string, DeviceInstanceData>();
                foreach (AreaData area in topologyData.Areas)
                {
                    foreach (LineData line in area.Lines)
                    {
                        // Same rule as for IP settings: a duplicate non-empty Id throws, and an
                        // empty Id is skipped.
                        foreach (DeviceInstanceData device in line.Devices.Concat(line.Segments.SelectMany(s => s.Devices)))
                        {
                            if (!string.IsNullOrEmpty(device.Id))
                                dictionary.Add(device.Id, device);
                        }
                    }
                }
                foreach (DeviceInstanceData unassignedDevice in topologyData.UnassignedDevices)
                {
                    if (!string.IsNullOrEmpty(unassignedDevice.Id))
                        dictionary.Add(unassignedDevice.Id, unassignedDevice);
                }
            }
            foreach (DataRow row in dataTable.Rows.Cast<DataRow>())
            {
                string id = dataColumn1 != null ? PdeXmlDocument.ParseString(row[dataColumn1], true) : (string)null;
                string str1 = dataColumn2 != null ? PdeXmlDocument.ParseString(row[dataColumn2], true) : (string)null;
                string participantAddress = PdeXmlDocument.ParseString(dataColumn3 != null ? row[dataColumn3] : (object)null, true);
                Tuple<byte?, byte?> tuple = string.IsNullOrEmpty(participantAddress) ? (Tuple<byte?, byte?>)null : PdeXmlDocument.ParseIndividualAddress(participantAddress);
                byte b = (byte)PdeXmlDocument.ParseInt(dataColumn4 != null ? row[dataColumn4] : (object)null);
                string str2 = dataColumn5 != null ? PdeXmlDocument.ParseString(row[dataColumn5], true) : (string)null;
                string manufacturer = dataColumn6 != null ? PdeXmlDocument.ParseString(row[dataColumn6], true) : (string)null;
                string orderNumber = dataColumn7 != null ? PdeXmlDocument.ParseString(row[dataColumn7], true) : (string)null;
                string product = dataColumn8 != null ? PdeXmlDocument.ParseString(row[dataColumn8], true) : (string)null;
                string application = dataColumn9 != null ? PdeXmlDocument.ParseString(row[dataColumn9], true) : (string)null;
                string templateDeviceName = dataColumn10 != null ? PdeXmlDocument.ParseString(row[dataColumn10], true) : (string)null;
                // The channel name is read but not stored.
                if (dataColumn11 != null)
                    PdeXmlDocument.ParseString(row[dataColumn11], true);
                string str3 = dataColumn12 != null ? PdeXmlDocument.ParseString(row[dataColumn12], true) : (string)null;
                DeviceInstanceData deviceInstanceData = null;

                // Locate device by Id attribute.
                if (id == null || dictionary == null || !dictionary.TryGetValue(id, out deviceInstanceData))
                {
                    // Optionally attempt to use participant address.
                    if (participantAddress != null && tuple != null && (tuple.Item1 != null && tuple.Item2 != null))
                    {
                        byte item1 = (byte)((uint)tuple.Item1.Value >> 4);
                        byte num2 = (byte)((int)tuple.Item1.Value & 15);
                        AreaData area = topologyData.FindArea(item1);
                        if (area == null)
                        {
                            area = new AreaData(item1);
                            topologyData.AddArea(area);
                        }
                        LineData line = area.FindLine(num2);
                        if (line == null)
                        {
                            line = new LineData(num2, default(MediumTypeNumber), 0UL);
                            area.AddLine(line);
                        }
                        if (b != (byte)0)
                        {
                            SegmentData segmentData = line.FindSegment(b);
                            if (segmentData == null)
                            {
                                segmentData = new SegmentData(b, default(MediumTypeNumber), 0UL);
                                line.AddSegment(segmentData);
                            }
                            deviceInstanceData = segmentData.FindDevice(tuple.Item2.Value);
                            if (deviceInstanceData == null)
                            {
                                // The manufacturer value is read first as a leading decimal
                                // number, e.g. "83 Foo" gives 83. If there are no leading digits,
                                // or the number is 0, the name is resolved through the converter
                                // instead. ushort.Parse throws OverflowException for more than
                                // 65535.
                                ushort manufacturerId = 0;
                                if (manufacturer != null)
                                {
                                    int startIndex = 0;
                                    while (startIndex < manufacturer.Length && char.IsDigit(manufacturer[startIndex]))
                                        ++startIndex;
                                    if (startIndex > 0)
                                        manufacturerId = ushort.Parse(manufacturer.Substring(0, startIndex));
                                    if ((int)manufacturerId == 0)
                                        manufacturerId = (ushort)PdeXmlDocument.ParseManufacturer((object)manufacturer, 0, context.ManufacturerIdConverter);
                                }
                                // Product fields are set only when the device is created here. A
                                // device that already exists, found by Id or by address, keeps its
                                // own fields.
                                deviceInstanceData = new DeviceInstanceData(tuple.Item2.Value)
                                {
                                    Name = str2,
                                    ManufacturerID = manufacturerId,
                                    OrderNumber = orderNumber,
                                    ProductName = product,
                                    ApplicationName = application
                                };

                                // Attempt to locate the template device.
                                if (!string.IsNullOrEmpty(templateDeviceName))
                                {
                                    // Template devices are matched by exact, case-sensitive name,
                                    // so channels that share a template name share one template.
                                    TemplateDeviceData templateDeviceData = project.TemplateDevices.FirstOrDefault(a => a.Name == templateDeviceName);
                                    if (templateDeviceData == null)
                                    {
                                        templateDeviceData = new TemplateDeviceData
                                        {
                                            Id = PdeXmlDocument.CreateLocalId(),
                                            Name = templateDeviceName,
                                            ManufacturerRefId = string.Format("M-{0:X4}", (object)manufacturerId),
                                        };
                                        project.AddTemplateDeviceData(templateDeviceData);
                                    }
                                    // The device links to the template by the template's generated
                                    // local Id, not by its name.
                                    deviceInstanceData.TemplateDeviceRefData = new TemplateDeviceRefData() { RefId = templateDeviceData.Id };
                                }

                                segmentData.AddDevice(deviceInstanceData);
                            }
                        }
                        else
                        {
                            deviceInstanceData = line.FindDevice(tuple.Item2.Value);
                            if (deviceInstanceData == null)
                            {
                                ushort manufacturerId = 0;
                                if (manufacturer != null)
                                {
                                    int startIndex = 0;
                                    while (startIndex < manufacturer.Length && char.IsDigit(manufacturer[startIndex]))
                                        ++startIndex;
                                    if (startIndex > 0)
                                        manufacturerId = ushort.Parse(manufacturer.Substring(0, startIndex));
                                    if ((int)manufacturerId == 0)
                                        manufacturerId = (ushort)PdeXmlDocument.ParseManufacturer((object)manufacturer, 0, context.ManufacturerIdConverter);
                                }
                                deviceInstanceData = new DeviceInstanceData(tuple.Item2.Value)
                                {
                                    Name = str2,
                                    ManufacturerID = manufacturerId,
                                    OrderNumber = orderNumber,
                                    ProductName = product,
                                    ApplicationName = application
                                };

                                // Attempt to locate the template device.
                                if (!string.IsNullOrEmpty(templateDeviceName))
                                {
                                    TemplateDeviceData templateDeviceData = project.TemplateDevices.FirstOrDefault(a => a.Name == templateDeviceName);
                                    if (templateDeviceData == null)
                                    {
                                        templateDeviceData = new TemplateDeviceData
                                        {
                                            Id = PdeXmlDocument.CreateLocalId(),
                                            Name = templateDeviceName,
                                            ManufacturerRefId = string.Format("M-{0:X4}", (object)manufacturerId),
                                        };
                                        project.AddTemplateDeviceData(templateDeviceData);
                                    }
                                    deviceInstanceData.TemplateDeviceRefData = new TemplateDeviceRefData() { RefId = templateDeviceData.Id };
                                }

                                line.AddDevice(deviceInstanceData);
                            }
                        }
                    }
                }

                // Group objects are added to every matched device, whether it was found or
                // created, so one row per channel adds that channel's objects.
                if (deviceInstanceData != null && !string.IsNullOrEmpty(str3))
                {
                    foreach (Match match in PdeXmlDocument.DeviceGroupObjectRegex.Matches(str3))
                    {
                        // The object number and its address list come from the named groups
                        // "number" and "addresses" of DeviceGroupObjectRegex. Convert.ToUInt32
                        // throws when the number is out of range.
                        uint number = Convert.ToUInt32(match.Groups["number"].Value);
                        string[] strArray = match.Groups["addresses"].Value.Split(PdeXmlDocument.GroupAddressListSeparators, StringSplitOptions.RemoveEmptyEntries);

                        var cod = new ComObjectInstanceData();
                        cod.Number = number;
                        // The first address of each object becomes the sending connector and every
                        // later one a receiving connector, so the order of the addresses in the
                        // cell matters.
                        bool isTransmit = true;

                        try
                        {
                            foreach (ushort addr in strArray.Select(PdeXmlDocument.ParseGroupAddress))
                            {
                                // Group addresses are shared per installation by numeric value. An
                                // existing entry is reused, and given a local Id if it has none,
                                // so connectors always have a RefId.
                                GroupAddressData groupAddressData = installationData.GroupAddresses.FirstOrDefault(a => (int)a.Address == addr);
                                if (groupAddressData == null)
                                {
                                    groupAddressData = new GroupAddressData(addr) { Id = PdeXmlDocument.CreateLocalId() };
                                    installationData.AddGroupAddress(groupAddressData);
                                }
                                else if (groupAddressData.Id == null)
                                {
                                    groupAddressData.Id = PdeXmlDocument.CreateLocalId();
                                }

                                if (isTransmit)
                                {
                                    cod.AddConnector(new Send() { GroupAddressRefId = groupAddressData.Id });
                                    isTransmit = false;
                                }
                                else
                                {
                                    cod.AddConnector(new Receive() { GroupAddressRefId = groupAddressData.Id });
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            string errorMessage = string.Format(Properties.Resources.ConvertError_GroupAddress, str3);
                            throw new Exception("Channel.GroupAddresses " + errorMessage + Environment.NewLine + ex.Message);
                        }

                        // The object is added after all its connectors are built, so a failed list
                        // leaves no half-built object on the device.
                        deviceInstanceData.AddComObjectInstanceRefData(cod);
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
            DataTable dataTable;
            if ((dataTable = dataSet.Tables["Product"]) == null)
                return;
            DataColumn dataColumn1 = dataTable.Columns["Hardware2ProgramRefId"];
            DataColumn dataColumn2 = dataTable.Columns["ProductRefId"];
            DataColumn dataColumn3 = dataTable.Columns["ProductName"];
            DataColumn dataColumn4 = dataTable.Columns["OrderNumber"];
            DataColumn dataColumn5 = dataTable.Columns["ManufacturerRefId"];
            DataColumn dataColumn6 = dataTable.Columns["ManufacturerId"];
            DataColumn dataColumn7 = dataTable.Columns["ManufacturerName"];
            DataColumn dataColumn8 = dataTable.Columns["ApplicationName"];
            DataColumn dataColumn9 = dataTable.Columns["ApplicationNumber"];
            DataColumn dataColumn10 = dataTable.Columns["ApplicationVersion"];
            DataColumn dataColumn11 = dataTable.Columns["PeiProgramName"];
            DataColumn dataColumn12 = dataTable.Columns["PeiProgramNumber"];
            DataColumn dataColumn13 = dataTable.Columns["PeiProgramVersion"];
            DataColumn dataColumn14 = dataTable.Columns["UsesPlugins"];
            DataColumn dataColumn15 = dataTable.Columns["RequiresExternalSoftware"];
            DataColumn dataColumn16 = dataTable.Columns["DeviceCounter"];
            foreach (DataRow row in dataTable.Rows.Cast<DataRow>())
            {
                string str1 = dataColumn1 != null ? PdeXmlDocument.ParseString(row[dataColumn1], true) : (string)null;
                string refProductId = dataColumn2 != null ? PdeXmlDocument.ParseString(row[dataColumn2], true) : (string)null;
                string refProductName = dataColumn3 != null ? PdeXmlDocument.ParseString(row[dataColumn3], true) : (string)null;
                string str2 = dataColumn4 != null ? PdeXmlDocument.ParseString(row[dataColumn4], true) : (string)null;
                string str3 = dataColumn5 != null ? PdeXmlDocument.ParseString(row[dataColumn5], true) : (string)null;
                int num1 = PdeXmlDocument.ParseInt(dataColumn6 != null ? row[dataColumn6] : (object)null);
                string refManufacturerName = dataColumn7 != null ? PdeXmlDocument.ParseString(row[dataColumn7], true) : (string)null;
                string refApplicationName = dataColumn8 != null ? PdeXmlDocument.ParseString(row[dataColumn8], true) : (string)null;
                string refApplicationNumber = dataColumn9 != null ? PdeXmlDocument.ParseString(row[dataColumn9], true) : (string)null;
                string refApplicationVersion = dataColumn10 != null ? PdeXmlDocument.ParseString(row[dataColumn10], true) : (string)null;
                string refApplication2Name = dataColumn11 != null ? PdeXmlDocument.ParseString(row[dataColumn11], true) : (string)null;
                string refApplication2Number = dataColumn12 != null ? PdeXmlDocument.ParseString(row[dataColumn12], true) : (string)null;
                string refApplication2Version = dataColumn13 != null ? PdeXmlDocument.ParseString(row[dataColumn13], true) : (string)null;
                bool? nullable1 = dataColumn14 != null ? PdeXmlDocument.ParseNullableBoolean(row[dataColumn14]) : new bool?();
                bool? nullable2 = dataColumn15 != null ? PdeXmlDocument.ParseNullableBoolean(row[dataColumn15]) : new bool?();
                int num2 = PdeXmlDocument.ParseInt(dataColumn16 != null ? row[dataColumn16] : (object)null);
                // The manufacturer name is derived only when missing. The Id column counts first;
                // when it is 0 or missing, the hex part after the two-character prefix of the
                // reference is used, e.g. "M-0083" gives 0x83 = 131.
                if (string.IsNullOrEmpty(refManufacturerName))
                {
                    ushort result;
                    if (!string.IsNullOrEmpty(str3) && num1 == 0 && ushort.TryParse(str3.Substring(2), NumberStyles.HexNumber, (IFormatProvider)CultureInfo.InvariantCulture, out result))
                        num1 = (int)result;
                    if (num1 != 0)
                        refManufacturerName = PdeXmlDocument.ParseManufacturer(string.Format("{0}", (object)num1), context.ManufacturerIdConverter);
                }
                // The opposite way: with no Id but a name, the Id is resolved from the name
                // through the converter.
                if (num1 == 0 && !string.IsNullOrEmpty(refManufacturerName))
                    num1 = (int)(ushort)PdeXmlDocument.ParseManufacturer((object)refManufacturerName, 0, context.ManufacturerIdConverter);
                // A missing reference is rebuilt from the Id, e.g. 131 gives "M-0083", so
                // reference and Id agree.
                if (string.IsNullOrEmpty(str3) && num1 != 0)
                    str3 = string.Format("M-{0:X4}", (object)num1);
                var productData = new ProductData()
                {
                    Hardware2ProgramRefId = str1,
                    ProductRefId = refProductId,
                    ProductName = refProductName,
                    OrderNumber = str2,
                    ManufacturerRefId = str3,
                    ManufacturerId = (ushort)num1,
                    ManufacturerName = refManufacturerName,
                    ApplicationName = refApplicationName,
                    ApplicationProgramNumber = refApplicationNumber,
                    ApplicationProgramVersion = refApplicationVersion,
                    ApplicationProgram2Name = refApplication2Name,
                    ApplicationProgram2Number = refApplication2Number,
                    ApplicationProgram2Version = refApplication2Version,
                    UsesPlugins = nullable1.GetValueOrDefault(),
                    RequiresExternalSoftware = nullable2.GetValueOrDefault(),
                    DeviceCounter = (ushort)num2,
                };

                // Every row adds a product. Rows are not merged by reference Id.
                project.AddProduct(productData);
            }
        }

        /// <summary>
        /// Null, DBNull and "" mean "not set"; anything else goes through ParseBoolean and may
        /// throw FormatException.
        /// </summary>
        internal static bool? ParseNullableBoolean(object value)
        {
            if (value == null)
                return new bool?();
            if (value is DBNull)
                return new bool?();
            if (value is string && (string)value == "")
                return new bool?();
            return new bool?(PdeXmlDocument.ParseBoolean(value, false));
        }

        internal static bool ParseBoolean(object value, bool @default = false)
        {
            if (value == null)
                return @default;
            if (value is DBNull)
                return @default;
            if (value is bool)
                return (bool)value;
            string str = value as string;
            if (str != null)
            {
                if (str == "")
                    return @default;
                // Accepted words are compared without regard to case; "-" means false and "x"
                // means true, as in checkbox columns.
                if (str == "0" || str.Equals("falsch", StringComparison.OrdinalIgnoreCase) || (str.Equals("no", StringComparison.OrdinalIgnoreCase) || str.Equals("nein", StringComparison.OrdinalIgnoreCase)) || str.Equals("-", StringComparison.OrdinalIgnoreCase))
                    return false;
                if (str == "1" || str.Equals("wahr", StringComparison.OrdinalIgnoreCase) || (str.Equals("yes", StringComparison.OrdinalIgnoreCase) || str.Equals("ja", StringComparison.OrdinalIgnoreCase)) || str.Equals("x", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            // Any other value falls through to Convert.ToBoolean, which accepts "True"/"False" and
            // numbers and throws for other text.
            return Convert.ToBoolean(value);
        }

        internal static int? ParseNullableInt(object value)
        {
            if (value == null)
                return new int?();
            if (value is DBNull)
                return new int?();
            if (value is int)
                return new int?((int)value);
            string str = value as string;
            if (str != null)
            {
                if (str == "")
                    return new int?();
                if (char.IsDigit(str[0]))
                    return new int?(Convert.ToInt32(str));
                // A number after spaces or with a sign is read as a number, other text by its length.
                return new int?(int.TryParse(str.Trim(), out int number) ? number : str.Trim().Length);
            }
            return new int?(Convert.ToInt32(value));
        }

        internal static int ParseInt(object value, int @default = 0)
        {
            if (value == null)
                return @default;
            if (value is DBNull)
                return @default;
            if (value is int)
                return (int)value;
            string str = value as string;
            if (str != null)
            {
                if (str == "")
                    return @default;
                if (char.IsDigit(str[0]))
                    return Convert.ToInt32(str);
                // A number after spaces or with a sign is read as a number, other text by its length.
                return int.TryParse(str.Trim(), out int number) ? number : str.Trim().Length;
            }
            return Convert.ToInt32(value);
        }

        /// <summary>
        /// Only trailing spaces are trimmed, after the empty check, so "  " returns "" rather than
        /// null even when emptyAsNull is set.
        /// </summary>
        private static string ParseString(object value, bool emptyAsNull)
        {
            if (value == null)
                return (string)null;
            if (value is DBNull)
                return (string)null;
            if (value is string)
            {
                string str = (string)value;
                if (str == "" && emptyAsNull)
                    return (string)null;
                return str.TrimEnd(' ');
            }
            return value.ToString().TrimEnd(' ');
        }

        private static T ParseEnum<T>(object value, T @default, AdaptableEnumTextConverter converter)
        {
            if (value == null)
                return @default;
            if (value is DBNull)
                return @default;
            // A value already of type T is returned unchanged.
            if (value is T)
                return (T)value;
            if (value is string)
            {
                string name = (string)value;
                if (name == "")
                    return @default;
                // The converter maps external text to enum member names before Enum.Parse, which
                // is case-sensitive and throws ArgumentException for unknown names.
                if (converter != null)
                    name = converter.ExternalToInternal(name);
                return (T)Enum.Parse(typeof(T), name);
            }
            // Non-string values of another type are rejected, and the message lists the allowed
            // names.
            throw new FormatException(string.Format(Properties.Resources.ConvertError_Enum, value, (object)typeof(T).Name, (object)string.Join(", ", Enum.GetNames(typeof(T)))));
        }

        /// <summary>
        /// A range is given as "main/middle" or "main", with main in bits 11 and up and middle in
        /// bits 8 to 10, e.g. "3/2" gives 3&lt;&lt;11 | 2&lt;&lt;8 = 6144 + 512 = 6656, and "3"
        /// gives 6144.
        /// </summary>
        private static ushort ParseGroupRangeAddress(string data)
        {
            string[] strArray = data.Split(PdeXmlDocument.GroupAddressSeparators, StringSplitOptions.RemoveEmptyEntries);
            if (strArray.Length == 2)
                return (ushort)((int)Convert.ToUInt16(strArray[0]) << 11 | (int)Convert.ToUInt16(strArray[1]) << 8);
            if (strArray.Length == 1)
                return (ushort)((int)Convert.ToUInt16(strArray[0]) << 11);
            throw new FormatException(string.Format(Properties.Resources.ConvertError_GroupRange, (object)data));
        }

        /// <summary>
        /// A free range is "from-to", e.g. "1-5" gives (1, 5). Any other number of '-' parts,
        /// including a single value, throws FormatException.
        /// </summary>
        private static Tuple<ushort, ushort> ParseFreeGroupRange(string data)
        {
            string[] strArray = data.Split('-');
            if (strArray.Length == 2)
                return Tuple.Create<ushort, ushort>(Convert.ToUInt16(strArray[0]), Convert.ToUInt16(strArray[1]));
            throw new FormatException(string.Format(Properties.Resources.ConvertError_GroupRange, (object)data));
        }
    }
}
