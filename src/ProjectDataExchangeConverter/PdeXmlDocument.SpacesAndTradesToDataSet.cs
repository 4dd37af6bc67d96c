/*
 * Flattens the project's building-space tree and trade tree into rows of DataTables, and declares
 * the patterns and separators used to parse such tables back. Each recursive walk visits a node
 * before its children, gives the node a fresh local id if it has none, and records its depth as a
 * level column. Enum values and function types are turned into their external text by converters
 * that a context object builds once per pass. Function rows also list their group addresses in the
 * project's address style and the devices linked to those addresses through a caller-supplied
 * association map.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml.Serialization;
using Lorvinor.Ets4Addins.ProjectDataExchange.XmlData;
using Knx.Ets.Common.Types.Enumerations;
using log4net;

namespace ProjectDataExchangeConverter
{
    public partial class PdeXmlDocument
    {
        private readonly static ILog _log = LogManager.GetLogger(typeof(PdeXmlDocument));
        /// <summary>
        /// Whole string must be digits with an optional dot part, so "9.001" yields main 9 and sub
        /// 001, and "9" yields only main.
        /// </summary>
        private static readonly Regex NumericDatapointTypeRegex = new Regex("^(?<main>\\d+)(\\.(?<sub>\\d+))?$");
        /// <summary>
        /// Unanchored and case-insensitive, so "DPST-1-1" inside longer text gives t=1 and s=1,
        /// while "DPT5" gives t=5 with no subtype.
        /// </summary>
        private static readonly Regex DptPattern = new Regex("DPS?T[-_\\s]?(?<t>\\d+)([-_/\\.](?<s>\\d+))?", RegexOptions.IgnoreCase);
        /// <summary>
        /// Unanchored, so the digits after the dot are optional and "5." also matches.
        /// </summary>
        private static readonly Regex DptPatternAsFloat = new Regex("[0-9][0-9]*\\.[0-9]*");
        private static readonly Regex DptTextPattern = new Regex("(?<t>\\d+)([\\.](?<s>\\d+))?");
        private static readonly Regex DptPatternAsNumber = new Regex("^[0-9]+$");
        /// <summary>
        /// Parses the format written to the function table's address column: "[x]=1/2/3" gives role
        /// x and addr 1/2/3, while a bare "1/2/3" leaves role empty.
        /// </summary>
        private static readonly Regex FunctionGroupAddressRegex = new Regex("(\\[(?<role>[^\\]]*)\\]=)?(?<addr>[^\\s]+)");
        /// <summary>
        /// The addresses group runs up to the next '[', so "[3]=1/1/1 1/1/2[4]=2/0/1" yields number
        /// 3 with "1/1/1 1/1/2", then 4. The number may also be empty.
        /// </summary>
        private static readonly Regex DeviceGroupObjectRegex = new Regex("\\[(?<number>[\\d]*)\\]=(?<addresses>[^\\[]+)");
        private static readonly char[] GroupAddressSeparators = new char[4] { '/', ' ', '#', '_' };
        private static readonly char[] GroupAddressListSeparators = new char[6] { ' ', '\n', '\r', ',', ';', '\t' };
        private static readonly char[] IndividualAddressSeparators = new char[5] { '.', ' ', '#', '_', ':' };
        /// <summary>
        /// Falls back to three-level formatting when project information is missing or its style is
        /// Undefined.
        /// </summary>
        private Knx.Ets.Common.Types.Enumerations.GroupAddressStyle GroupAddressStyle =>
            Data.ProjectInformation == null || Data.ProjectInformation.GroupAddressStyle == Knx.Ets.Common.Types.Enumerations.GroupAddressStyle.Undefined
                ? Knx.Ets.Common.Types.Enumerations.GroupAddressStyle.ThreeLevel
                : Data.ProjectInformation.GroupAddressStyle;
        /// <summary>
        /// Converters for reading tables back, plus lookup dictionaries for building parts and
        /// trades keyed by id and by name.
        /// </summary>
        private class TransformFromDataSetContext
        {
            public readonly AdaptableEnumTextConverter BuildingPartTextConverter;
            public readonly AdaptableEnumTextConverter CompletionStatusTextConverter;
            public readonly AdaptableEnumTextConverter FunctionTypeTextConverter;
            public readonly AdaptableEnumTextConverter RoleNameTextConverter;
            public readonly AdaptableEnumTextConverter ManufacturerIdConverter;
            public readonly AdaptableEnumTextConverter DatapointTypeIdConverter;
            public readonly AdaptableEnumTextConverter PriorityTextConverter;
            public readonly Dictionary<string, BuildingPartData> IdToBuildingPart = new Dictionary<string, BuildingPartData>();
            public readonly Dictionary<string, BuildingPartData> NameToBuildingPart = new Dictionary<string, BuildingPartData>();
            public readonly Dictionary<string, TradeData> IdToTrade = new Dictionary<string, TradeData>();
            public readonly Dictionary<string, TradeData> NameToTrade = new Dictionary<string, TradeData>();
            public TransformFromDataSetContext()
            {
                BuildingPartTextConverter = AdaptableEnumTextConverter.FromEnum(typeof(BuildingPartType));
                CompletionStatusTextConverter = AdaptableEnumTextConverter.FromEnum(typeof(CompletionStatus));
                PriorityTextConverter = AdaptableEnumTextConverter.FromEnum(typeof(Priority));
                // The same call also fills the role converter through its out parameter, so roles
                // use the function-type master data.
                FunctionTypeTextConverter = AdaptableEnumTextConverter.FromFunctionTypes(AdaptableEnumTextConverter.MasterData, out RoleNameTextConverter);
                ManufacturerIdConverter = AdaptableEnumTextConverter.FromManufacturers(AdaptableEnumTextConverter.MasterData);
                DatapointTypeIdConverter = AdaptableEnumTextConverter.FromDatapointTypes(AdaptableEnumTextConverter.MasterData);
            }
        }
        /// <summary>
        /// Pre-order walk: the parent row is added before its children, and each child gets level +
        /// 1 relative to the level the caller passes in.
        /// </summary>
        private void RecursiveAddSpacesToDataSet(TransformToDataSetContext context, DataTable dataTable, DataTable functionTable, BuildingPartData buildingPart, int level, Dictionary<ushort, List<ComObjectInstanceData>> groupAddressAssociations)
        {
            if (string.IsNullOrEmpty(buildingPart.Id))
            {
                // The generated id is written back into the data, so later rows can refer to it.
                buildingPart.Id = CreateLocalId();
            }
            // Values are positional and must follow the table's column order. An uninitialized
            // completion status is passed as null instead of converted text.
            dataTable.Rows.Add(buildingPart.Id, level, context.BuildingPartTextConverter.EnumValueToExternal(buildingPart.Type), buildingPart.Usage, buildingPart.Number, buildingPart.Name, buildingPart.Comment, buildingPart.Description, buildingPart.CompletionStatus == CompletionStatus.Uninitialized ? null : context.CompletionStatusTextConverter.EnumValueToExternal(buildingPart.CompletionStatus));
            // With no function table, functions are skipped but child spaces are still walked.
            if (functionTable != null)
            {
                foreach (var function in buildingPart.BuildingFunctions)
                {
                    AddBuildingFunctionToDataSet(context, functionTable, function, groupAddressAssociations);
                }
            }
            foreach (var child in buildingPart.BuildingParts)
            {
                RecursiveAddSpacesToDataSet(context, dataTable, functionTable, child, level + 1, groupAddressAssociations);
            }
        }
        /// <summary>
        /// Adds one row per function, including a text column of its group addresses and a text
        /// column of the devices reached through them.
        /// </summary>
        private void AddBuildingFunctionToDataSet(TransformToDataSetContext context, DataTable functionTable, BuildingFunctionData buildingFunction, Dictionary<ushort, List<ComObjectInstanceData>> groupAddressAssociations)
        {
            if (string.IsNullOrEmpty(buildingFunction.Id))
            {
                buildingFunction.Id = CreateLocalId();
            }
            // The column after completion status holds one address per line, written as
            // "[role]=address" when a role is set. The last column looks up each address in the
            // association map and contributes nothing when the address is absent. It removes
            // duplicate device/channel pairs, using "?" for a missing channel name, and sorts by
            // device address, then channel. For example, two addresses bound to the same channel
            // of one device produce a single "device[channel]" line.
            functionTable.Rows.Add(
                buildingFunction.Id,
                buildingFunction.ParentBuildingPart.Id,
                buildingFunction.ParentBuildingPart.Name,
                context.FunctionTypeTextConverter.InternalToExternal(buildingFunction.FunctionType),
                buildingFunction.Number,
                buildingFunction.Name,
                buildingFunction.Comment,
                buildingFunction.Description,
                buildingFunction.CompletionStatus == CompletionStatus.Uninitialized ? null : context.CompletionStatusTextConverter.EnumValueToExternal(buildingFunction.CompletionStatus),
                string.Join(Environment.NewLine, buildingFunction.GroupAddressRefs.Select(a => string.IsNullOrEmpty(a.Role) ? a.GroupAddressData.Format(GroupAddressStyle, true) : $"[{context.RoleNameTextConverter.InternalToExternal(a.Role)}]={a.GroupAddressData.Format(GroupAddressStyle, true)}")),
                string.Join(Environment.NewLine, buildingFunction.GroupAddressRefs.Select(a => a.GroupAddressData)
                    .SelectMany(a => groupAddressAssociations.TryGetValue(a.Address, out var comObjectInstances) ? comObjectInstances : new List<ComObjectInstanceData>())
                    .Select(a => new { Device = a.Device, ChannelName = string.IsNullOrEmpty(a.ChannelName) ? "?" : a.ChannelName }).Distinct()
                    .OrderBy(a => a.Device.FullAddressValue).ThenBy(a => a.ChannelName)
                    .Select(a => $"{a.Device.FormatIndividualAddress()}[{a.ChannelName}]"))
                );
        }
        /// <summary>
        /// Same pre-order scheme as spaces: the trade row comes before its sub-trades, one level
        /// deeper.
        /// </summary>
        private void RecursiveAddTradesToDataSet(TransformToDataSetContext context, DataTable dataTable, TradeData trade, int level)
        {
            if (string.IsNullOrEmpty(trade.Id))
            {
                trade.Id = CreateLocalId();
            }
            dataTable.Rows.Add(trade.Id, level, trade.Number, trade.Name, trade.Comment, trade.Description, trade.CompletionStatus == CompletionStatus.Uninitialized ? null : context.CompletionStatusTextConverter.EnumValueToExternal(trade.CompletionStatus));
            foreach (var child in trade.Trades)
            {
                RecursiveAddTradesToDataSet(context, dataTable, child, level + 1);
            }
        }

        /// <summary>
        /// The top-level trades of every installation start at level 0, and all installations go
        /// into one "Trade" table in sequence.
        /// </summary>
        private void AddTradesToDataSet(TransformToDataSetContext context, DataSet result)
        {
            DataTable tradeTable = result.Tables["Trade"];
            foreach (var installation in Data.Installations)
            {
                foreach (var trade in installation.Trades)
                {
                    RecursiveAddTradesToDataSet(context, tradeTable, trade, 0);
                }
            }
        }
        /// <summary>
        /// Converters shared by a single export pass. Unlike the import context, it builds no
        /// datapoint-type or priority converters.
        /// </summary>
        private class TransformToDataSetContext
        {
            public readonly AdaptableEnumTextConverter BuildingPartTextConverter;
            public readonly AdaptableEnumTextConverter CompletionStatusTextConverter;
            public readonly AdaptableEnumTextConverter FunctionTypeTextConverter;
            public readonly AdaptableEnumTextConverter RoleNameTextConverter;
            public readonly AdaptableEnumTextConverter ManufacturerIdConverter;
            public TransformToDataSetContext()
            {
                BuildingPartTextConverter = AdaptableEnumTextConverter.FromEnum(typeof(BuildingPartType));
                CompletionStatusTextConverter = AdaptableEnumTextConverter.FromEnum(typeof(CompletionStatus));
                FunctionTypeTextConverter = AdaptableEnumTextConverter.FromFunctionTypes(AdaptableEnumTextConverter.MasterData, out RoleNameTextConverter);
                ManufacturerIdConverter = AdaptableEnumTextConverter.FromManufacturers(AdaptableEnumTextConverter.MasterData);
            }
        }
        /// <summary>
        /// Two GroupAddressData instances count as equal exactly when their numeric Address
        /// matches. The address itself serves as the hash, so objects with the same address
        /// collapse in hashed sets.
        /// </summary>
        private class GroupAddressEqualityComparer : IEqualityComparer<GroupAddressData>
        {
            public bool Equals(GroupAddressData x, GroupAddressData y)
            {
                return x.Address == y.Address;
            }
            public int GetHashCode(GroupAddressData obj)
            {
                return obj.Address;
            }
        }
    }
}
