/*
 * Copies the project data into named tables of a DataSet: one row per device channel with a
 * derived building function text, device parameters, device IP settings, group addresses with
 * their main and middle group names, the group range tree and products, and it starts the walk
 * over building spaces. Each Add...ToDataSet method iterates Data.Installations and adds rows by
 * position to a table fetched by name, so each table's column order must match the arrays built
 * here. AddGroupAddressesToDataSet reads names back from the GroupRange table, so
 * AddGroupRangesToDataSet has to run before it. Devices, group addresses and group ranges without
 * an Id get one from CreateLocalId, which is written back into the source data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Lorvinor.Ets4Addins.ProjectDataExchange.XmlData;
using Knx.Ets.Common.Types.Enumerations;

namespace ProjectDataExchangeConverter
{
    public partial class PdeXmlDocument
    {
        /// <summary>
        /// Adds one row per channel of the device, where the communication objects are grouped by
        /// ChannelName (null counts as "") and the channels are ordered by that name. The building
        /// function of a row is derived from the group addresses the channel's objects are
        /// connected to, via groupAddressToFunctions or, failing that, the group range names above
        /// those addresses.
        /// </summary>
        private void AddDeviceChannelsToDataSet(TransformToDataSetContext context, DataTable dataTable, DeviceInstanceData device, InstallationData installation, ILookup<GroupAddressData, BuildingFunctionData> groupAddressToFunctions)
        {
            string deviceAddress = device.Line != null ? (device.FullAddress != null ? device.FullAddress.ToString() : String.Format("{0:D2}.{1:D2}.---", device.Area?.Address, device.Line.Address)) : "--.--.---";

            string deviceName = device.Name;

            TemplateDeviceData templateData = device.TemplateDeviceRefData != null ? device.TemplateDeviceRefData.TemplateDeviceData : null;

            // The generated Id is stored on the device itself, so the same value is seen by any
            // later use of the device.
            if (String.IsNullOrEmpty(device.Id))
            {
                device.Id = CreateLocalId();
            }

            // The template's manufacturer name takes priority; otherwise the numeric
            // ManufacturerID is converted to text and passed through the context's converter. An
            // ID of 0 skips the converter and leaves the name as the template gave it (null or
            // empty).
            string manufacturer = templateData?.ManufacturerName;
            if (String.IsNullOrEmpty(manufacturer) && device.ManufacturerID != 0)
            {
                manufacturer = ParseManufacturer(string.Format("{0}", device.ManufacturerID), context.ManufacturerIdConverter);
            }

            foreach (var channelGroup in device.ComObjectInstances.GroupBy(a => a.ChannelName ?? "").OrderBy(a => a.Key))
            {
                // Only the first connector of each communication object counts, a connector without
                // a group address is skipped, and a group address shared by several objects of the
                // channel is taken once.
                var groupAddressData = channelGroup.Select(devobj => devobj.Connectors.FirstOrDefault()).Where(conn => conn != null).Select(conn => conn?.GroupAddressData).Where(ga => ga != null).Distinct(new GroupAddressEqualityComparer()).ToList();
                // This text is kept only when none of the channel's objects reaches a group
                // address.
                string buildingFunction = "(not used)";
                if (groupAddressData.Any())
                {
                    // The lookup's indexer returns an empty sequence for an address with no
                    // building function, so such addresses add nothing here.
                    List<BuildingFunctionData> functionsList = groupAddressData.SelectMany(ga => groupAddressToFunctions[ga]).Distinct().ToList();
                    // Exactly one distinct function gives "building part full text/function name".
                    // Zero functions, or several, fall through to the group range names.
                    if (functionsList.Count == 1)
                    {
                        buildingFunction = functionsList[0].ParentBuildingPart.FullText + "/" + functionsList[0].Name;
                    }
                    else
                    {
                        // Each address becomes a path: the names of the nested ranges that contain
                        // it, from outermost to innermost, followed by the address's own name. For
                        // example, main "Lights", middle "Floor 1" and address "Kitchen" give
                        // ["Lights", "Floor 1", "Kitchen"].
                        List<List<string>> groupNames = groupAddressData.Select(ga => this.GetParentGroupRanges(installation.GroupRanges, ga.Address).Select(r => r.Name).Concat(new[] { ga.Name }).ToList()).ToList();
                        if (groupNames.Count == 1)
                        {
                            // A single address just joins its path, giving "Lights/Floor
                            // 1/Kitchen" for the example above.
                            buildingFunction = String.Join("/", groupNames[0]);
                        }
                        else
                        {
                            int maxLevel = groupNames.Max(c => c.Count);
                            foreach (List<string> list in groupNames)
                            {
                                while (list.Count < maxLevel)
                                {
                                    // Padding goes just before the last two entries, so the
                                    // innermost range and the group address name stay aligned at
                                    // the end of every list. Example: counts of 3 and 4 give the
                                    // 3-entry list one "" at index 1, making both 4 long. A list
                                    // of only 1 entry (no parent range) is padded at its start.
                                    list.Insert(Math.Max(list.Count - 2, 0), "");
                                }
                            }

                            // Builds one merged name per level. A level left null here is dropped
                            // from the final text.
                            string[] joinedNames = new string[maxLevel];

                            for (int level = 0; level < maxLevel; level++)
                            {
                                // A level where every path has the same name keeps that name.
                                // Otherwise the longest word run shared by all names is used,
                                // which is null when they share none. For example, "Light Kitchen"
                                // and "Light Hall" give "Light". A padded "" set against a real
                                // name yields no phrases, so that level ends up null.
                                if (groupNames.All(c => c[level] == groupNames[0][level]))
                                {
                                    joinedNames[level] = groupNames[0][level];
                                }
                                else if (groupNames.All(c => c[level] != null))
                                {
                                    List<string> groupNamesForLevel = groupNames.Select(c => c[level]).ToList();
                                    joinedNames[level] = GetLongestCommonPhrase(groupNamesForLevel);
                                }
                            }
                            // Null, empty and whitespace-only levels are removed before the
                            // remaining names are joined with "/".
                            buildingFunction = String.Join("/", joinedNames.Where(s => s != null).Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s)));
                        }
                    }
                }

                // The values are assigned by column position. The template name is used when a
                // template exists, otherwise the device name, and the channel key ("" for unnamed
                // channels) fills the channel column.
                dataTable.Rows.Add(new object[] {
                        device.Id, DBNull.Value, deviceAddress, device.Segment?.Number, deviceName,
                        manufacturer, device.ProductName, device.OrderNumber, device.ApplicationName, templateData != null ? templateData.Name : device.Name, channelGroup.Key,
                        DBNull.Value, buildingFunction});
            }
        }

        /// <summary>
        /// Intersects the phrase sets of all the strings and returns the longest remaining phrase
        /// by character count, or null as soon as the intersection becomes empty. At least one
        /// string is required. Matching is case-sensitive. For example, "Light Kitchen Left" and
        /// "Light Kitchen Right" share "Light", "Kitchen" and "Light Kitchen", so the result is
        /// "Light Kitchen".
        /// </summary>
        private static string GetLongestCommonPhrase(IList<string> strings)
        {
            HashSet<string> phrases = new HashSet<string>(GetPhrases(strings[0]));
            foreach (string str in strings.Skip(1))
            {
                phrases.IntersectWith(GetPhrases(str));
                if (phrases.Count == 0)
                {
                    return null;
                }
            }
            return phrases.OrderByDescending(s => s.Length).FirstOrDefault();
        }

        /// <summary>
        /// Splits the text at spaces, commas, hyphens, underscores and bars, and lazily yields
        /// every contiguous run of words joined by single spaces. For example, "A-B C" yields "A",
        /// "A B", "A B C", "B", "B C" and "C", which is n(n+1)/2 phrases for n words. An empty
        /// string yields nothing.
        /// </summary>
        private static IEnumerable<string> GetPhrases(string str)
        {
            char[] delimiters = { ' ', ',', '-', '_', '|', '_' };
            string[] words = str.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
            for (int start = 0; start < words.Length; start++)
            {
                for (int length = 1; start + length <= words.Length; length++)
                {
                    yield return String.Join(" ", words.Skip(start).Take(length));
                }
            }
        }

        /// <summary>
        /// Returns the chain of ranges that contain the address, from the top level down. At each
        /// level only the first range whose inclusive start..end bounds cover the address is
        /// followed, and the result is empty when none covers it.
        /// </summary>
        private IEnumerable<GroupRangeData> GetParentGroupRanges(IEnumerable<GroupRangeData> groupRanges, ushort groupAddress)
        {
            GroupRangeData groupRange = groupRanges.FirstOrDefault(r => groupAddress >= r.RangeStart && groupAddress <= r.RangeEnd);
            if (groupRange != null)
            {
                yield return groupRange;
                if (groupRange.GroupRanges.Any())
                {
                    foreach (GroupRangeData childRange in this.GetParentGroupRanges(groupRange.GroupRanges, groupAddress))
                    {
                        yield return childRange;
                    }
                }
            }
        }

        /// <summary>
        /// Covers devices placed directly on lines, devices on the lines' segments, and unassigned
        /// devices, for every installation.
        /// </summary>
        private void AddParametersToDataSet(TransformToDataSetContext context, DataSet result)
        {
            DataTable dataTable = result.Tables["DeviceParameter"];

            foreach (InstallationData installation in this.Data.Installations)
            {
                foreach (AreaData area in installation.TopologyData.Areas)
                {
                    foreach (LineData line in area.Lines)
                    {
                        foreach (DeviceInstanceData device in line.Devices.Concat(line.Segments.SelectMany(s => s.Devices)))
                        {
                            this.AddDeviceParametersToDataSet(dataTable, device);
                        }
                    }
                }
                foreach (DeviceInstanceData device in installation.TopologyData.UnassignedDevices)
                {
                    this.AddDeviceParametersToDataSet(dataTable, device);
                }
            }
        }

        private void AddDeviceParametersToDataSet(DataTable dataTable, DeviceInstanceData device)
        {
            string deviceAddress = device.Line != null ? (device.FullAddress != null ? device.FullAddress.ToString() : String.Format("{0:D2}.{1:D2}.---", device.Area.Address, device.Line.Address)) : "--.--.---";

            // Parameters of the device and of all its modules are merged and sorted by
            // ApplProgIndex, then by ParameterId. An index of 0 is written as empty text, and each
            // value is trimmed.
            foreach (ParameterInstanceData parameter in device.ParameterInstances.Concat(device.ModuleInstances.SelectMany(m => m.ParameterInstances)).OrderBy(a => a.ApplProgIndex).ThenBy(a => a.ParameterId))
            {
                dataTable.Rows.Add(new object[] { device.Id, deviceAddress, device.Segment?.Number, device.Name, device.Description,
                        parameter.ParameterRefId, parameter.ApplProgIndex == 0 ? "" : parameter.ApplProgIndex.ToString(), parameter.Name, parameter.Text, parameter.ParameterType, parameter.Value?.Trim()});
            }
        }

        /// <summary>
        /// Uses the same device traversal as AddParametersToDataSet, so both tables cover the same
        /// set of devices.
        /// </summary>
        private void AddIpConfigsToDataSet(TransformToDataSetContext context, DataSet result)
        {
            DataTable dataTable = result.Tables["IPConfig"];
            foreach (InstallationData installation in this.Data.Installations)
            {
                foreach (AreaData area in installation.TopologyData.Areas)
                {
                    foreach (LineData line in area.Lines)
                    {
                        foreach (DeviceInstanceData device in line.Devices.Concat(line.Segments.SelectMany(s => s.Devices)))
                        {
                            AddDeviceIpConfigToDataSet(dataTable, device);
                        }
                    }
                }
                foreach (DeviceInstanceData device in installation.TopologyData.UnassignedDevices)
                {
                    AddDeviceIpConfigToDataSet(dataTable, device);
                }
            }
        }

        private static void AddDeviceIpConfigToDataSet(DataTable dataTable, DeviceInstanceData device)
        {
            string deviceAddress = device.Line != null ? (device.FullAddress != null ? device.FullAddress.ToString() : String.Format("{0:D2}.{1:D2}.---", device.Area?.Address, device.Line.Address)) : "--.--.---";

            // A device without IpConfig adds no row.
            if (device.IpConfig != null)
            {
                dataTable.Rows.Add(new object[] { device.Id, deviceAddress, device.Segment?.Number, device.Name, device.Description,
                        device.IpConfig.Assign, device.IpConfig.IpAddress, device.IpConfig.DefaultGateway, device.IpConfig.SubnetMask, device.IpConfig.MacAddress});
            }
        }

        private void AddGroupAddressesToDataSet(TransformToDataSetContext context, DataSet result)
        {
            Dictionary<string, string> groupAddressToName = new Dictionary<string, string>();

            // Range names are read back from the GroupRange table, so that table has to be filled
            // before this method runs. Its Address column holds strings such as "01" or "01/2",
            // matching the way the lookups below build their keys. Of two rows with the same address,
            // as in two installations, the first one's name is kept.
            if (GroupAddressStyle == GroupAddressStyle.ThreeLevel || GroupAddressStyle == GroupAddressStyle.Undefined)
            {
                DataTable groupRangeTable = result.Tables["GroupRange"];
                var groupNameColumn = groupRangeTable.Columns["Name"];
                var groupAddressColumn = groupRangeTable.Columns["Address"];
                foreach(var row in groupRangeTable.Rows.Cast<DataRow>())
                {
                    string name = groupNameColumn != null? ParseString(row[groupNameColumn], true) : null;
                    string address = groupAddressColumn != null? ParseString(row[groupAddressColumn], true) : null;
                    if (!String.IsNullOrEmpty(name) && !String.IsNullOrEmpty(address) && !groupAddressToName.ContainsKey(address))
                    {
                        groupAddressToName.Add(address, name);
                    }
                }
            }

            var dataTable = result.Tables["GroupAddress"];

            foreach (InstallationData installation in Data.Installations)
            {
                foreach (GroupAddressData groupAddress in installation.GroupAddresses)
                {
                    // In three-level style an address such as "1/2/3" is split so that its first
                    // part looks up the main group name and its first two parts look up the middle
                    // group name.
                    string address = groupAddress.Format(GroupAddressStyle, true);
                    string mainGroup = "";
                    string middleGroup = "";

                    if (GroupAddressStyle == GroupAddressStyle.Undefined || GroupAddressStyle == GroupAddressStyle.ThreeLevel)
                    {
                        string[] parts = address.Split('/');
                        if (parts.Length >= 1)
                        {
                            // A missed lookup sets mainGroup to null, not "", because TryGetValue
                            // writes the default value on failure.
                            groupAddressToName.TryGetValue(parts[0], out mainGroup);
                        }
                        // The middle group is looked up only in three-level style with at least
                        // three parts. In Undefined style it stays "".
                        if (GroupAddressStyle == GroupAddressStyle.ThreeLevel && parts.Length > 2)
                        {
                            groupAddressToName.TryGetValue(string.Format("{0}/{1}", parts[0], parts[1]), out middleGroup);
                        }
                    }

                    if (String.IsNullOrEmpty(groupAddress.Id))
                    {
                        groupAddress.Id = CreateLocalId();
                    }

                    // A Size that holds no value is stored as DBNull.
                    dataTable.Rows.Add(new object[] { groupAddress.Id, address, groupAddress.Name,
                        this.FormatDatapointType(groupAddress.DatapointType),
                        (object)groupAddress.Size ?? DBNull.Value,
                        groupAddress.Comment, groupAddress.Description, NullableBoolToDbValue(groupAddress.Unfiltered),
                        NullableBoolToDbValue(groupAddress.Central), NullableBoolToDbValue(groupAddress.Global), mainGroup, middleGroup});
                }
            }
        }

        /// <summary>
        /// Each top-level range starts at level 0 with an empty parent address, which tells the
        /// recursion to format it as a main group.
        /// </summary>
        private void AddGroupRangesToDataSet(TransformToDataSetContext context, DataSet result)
        {
            var dataTable = result.Tables["GroupRange"];

            foreach (InstallationData installation in Data.Installations)
            {
                foreach (GroupRangeData groupRange in installation.GroupRanges)
                {
                    this.RecursiveAddGroupRangesToDataSet(dataTable, groupRange, 0, "");
                }
            }
        }

        /// <summary>
        /// Adds the range, then recurses into its children with the level increased by one. In Free
        /// style the address is "start-end", e.g. "2048-4095". Otherwise a top-level Address is
        /// parsed as a number and padded to two digits ("1" becomes "01"), which throws if it is
        /// not numeric, and a child appends "/Address" to its parent ("01/2").
        /// </summary>
        private void RecursiveAddGroupRangesToDataSet(DataTable dataTable, GroupRangeData groupRange, int level, string parentAddress)
        {
            string fullAddress = null;
            if (GroupAddressStyle == GroupAddressStyle.Free)
            {
                fullAddress = String.Format("{0}-{1}", groupRange.RangeStart, groupRange.RangeEnd);
            }
            else if (parentAddress != null && !String.IsNullOrEmpty(groupRange.Address))
            {
                if (parentAddress == "")
                {
                    fullAddress = String.Format("{0:D2}", UInt16.Parse(groupRange.Address));
                }
                else
                {
                    fullAddress = parentAddress + "/" + groupRange.Address;
                }
            }
            if (String.IsNullOrEmpty(groupRange.Id))
            {
                groupRange.Id = CreateLocalId();
            }

            dataTable.Rows.Add(new object[] {
                        groupRange.Id, level, fullAddress, groupRange.Name, groupRange.Comment, groupRange.Description, NullableBoolToDbValue(groupRange.Unfiltered) });

            foreach (GroupRangeData childRange in groupRange.GroupRanges)
            {
                this.RecursiveAddGroupRangesToDataSet(dataTable, childRange, level + 1, fullAddress);
            }
        }

        /// <summary>
        /// Returns "" for null or empty input. The order of replacements matters: "DPT-9" first
        /// becomes "DPT.9" and then "DPT9".
        /// </summary>
        private string FormatDatapointType(string dptString)
        {
            if (string.IsNullOrEmpty(dptString))
            {
                return "";
            }

            // convert "DPST-16-0" into "DPT16.0"
            dptString = dptString.Replace("DPST", "DPT").Replace("-", ".").Replace("DPT.", "DPT");
            return dptString;
        }

        /// <summary>
        /// One row per product. Numeric fields go through Convert.ToInt32, and the two flags are
        /// stored as true or DBNull, never as false.
        /// </summary>
        private void AddProductsToDataSet(TransformToDataSetContext context, DataSet result)
        {
            var dataTable = result.Tables["Product"];

            foreach (ProductData product in Data.ProductDataList)
            {
                dataTable.Rows.Add(new object[]{
                    product.Hardware2ProgramRefId, product.ProductRefId, product.ProductName, product.OrderNumber, product.ManufacturerRefId, product.ManufacturerId, product.ManufacturerName,
                    product.ApplicationName, Convert.ToInt32(product.ApplicationProgramNumber), Convert.ToInt32(product.ApplicationProgramVersion),
                    product.ApplicationProgram2Name, Convert.ToInt32(product.ApplicationProgram2Number), Convert.ToInt32(product.ApplicationProgram2Version),
                    product.UsesPlugins ? (object)true : DBNull.Value, product.RequiresExternalSoftware ? (object)true : DBNull.Value, Convert.ToInt32(product.DeviceCounter) });
            }
        }

        /// <summary>
        /// For each installation, maps every group address number to the communication objects
        /// connected to it, including module objects, and then walks the building parts recursively
        /// with that map.
        /// </summary>
        private void AddSpacesToDataSet(TransformToDataSetContext context, DataSet result)
        {
            var spaceTable = result.Tables["Space"];
            var functionTable = result.Tables["Function"];
            foreach (InstallationData installation in Data.Installations)
            {
                // Map all group addresses to the communication objects that use them
                Dictionary<ushort, List<ComObjectInstanceData>> ga2deviceInstanceChannels = null;
                // The map is built only when the DataSet has a Function table. Otherwise null is
                // passed on to the recursion.
                if (functionTable != null)
                {
                    ga2deviceInstanceChannels = new Dictionary<ushort, List<ComObjectInstanceData>>();
                    if (installation.TopologyData != null)
                    {
                        foreach (DeviceInstanceData device in installation.TopologyData.AllDevices)
                        {
                            var comObjInstances = device.ComObjectInstances.Concat(device.ModuleInstances.SelectMany(m => m.ComObjectInstances));
                            foreach (var devobj in comObjInstances)
                            {
                                foreach (var conn in devobj.Connectors)
                                {
                                    List<ComObjectInstanceData> list = null;
                                    // A connector without a group address leaves list null, so the
                                    // Add below skips it. An object with two connectors to the
                                    // same address is listed twice.
                                    if (conn.GroupAddressData != null && !ga2deviceInstanceChannels.TryGetValue(conn.GroupAddressData.Address, out list))
                                    {
                                        list = new List<ComObjectInstanceData>();
                                        ga2deviceInstanceChannels.Add(conn.GroupAddressData.Address, list);
                                    }
                                    list?.Add(devobj);
                                }
                            }
                        }
                    }
                }

                foreach (BuildingPartData buildingPart in installation.BuildingParts)
                {
                    this.RecursiveAddSpacesToDataSet(context, spaceTable, functionTable, buildingPart, 0, ga2deviceInstanceChannels);
                }
            }
        }
    }
}
