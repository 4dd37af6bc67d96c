/*
 * Builds the building-part tree, building functions with their group-address links, and the trade
 * tree of a ProjectData from the Space, Function and Trade tables of a DataSet. Space and trade
 * rows are read as flat lists in which the Level column gives each row's depth, and a stack of
 * open ancestors decides each row's parent. Function rows are matched to spaces in two passes:
 * first against each space as it is placed, then by SpaceId or SpaceName over the whole
 * installation, creating a room when only an unknown name is given. Both transforms fill the
 * lookup maps in the shared context and attach everything under the project's first installation,
 * creating one when there is none.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Lorvinor.Ets4Addins.ProjectDataExchange.XmlData;
using Knx.Ets.Common.Types.Enumerations;

namespace ProjectDataExchangeConverter
{
  public partial class PdeXmlDocument
  {
    /// <summary>
    /// Reads the Space table into the installation's building-part tree and attaches each Function
    /// row to a building part; either table may be missing.
    /// </summary>
    private static void TransformSpacesFromDataSet (TransformFromDataSetContext context, DataSet dataSet, ProjectData project)
    {
      DataTable spacesTable = dataSet.Tables ["Space"];
      DataTable functionsTable = dataSet.Tables ["Function"];
      // With only a Function table present, the method still runs, so functions can be placed by
      // SpaceName into rooms that the second pass creates.
      if (spacesTable == null && functionsTable == null)
      {
        return;
      }

      // Columns resolve to null when absent, and each value read below is guarded by that null, so
      // a missing column yields null text or the given default.
      DataColumn spaceIdColumn = spacesTable?.Columns["Id"];
      DataColumn spaceLevelColumn = spacesTable?.Columns ["Level"];
      DataColumn spaceTypeColumn = spacesTable?.Columns ["SpaceType"];
      DataColumn spaceNumberColumn = spacesTable?.Columns ["Number"];
      DataColumn spaceNameColumn = spacesTable?.Columns ["Name"];
      DataColumn spaceUsageColumn = spacesTable?.Columns ["Usage"];
      DataColumn spaceCommentColumn = spacesTable?.Columns ["Comment"];
      DataColumn spaceDescriptionColumn = spacesTable?.Columns ["Description"];
      DataColumn spaceCompletionStatusColumn = spacesTable?.Columns ["CompletionStatus"];

      DataColumn functionIdColumn = null;
      DataColumn functionSpaceIdColumn = null;
      DataColumn functionSpaceNameColumn = null;
      DataColumn functionTypeColumn = null;
      DataColumn functionNumberColumn = null;
      DataColumn functionNameColumn = null;
      DataColumn functionCommentColumn = null;
      DataColumn functionDescriptionColumn = null;
      DataColumn functionCompletionStatusColumn = null;
      DataColumn functionGroupAddressesColumn = null;

      // Holds the indices of Function rows already attached, so no row is attached twice across
      // the per-space scan and the fallback pass.
      var trackedFunctionRowIndices = new HashSet<int> ();

      if (functionsTable != null)
      {

        functionIdColumn = functionsTable.Columns ["Id"];
        functionSpaceIdColumn = functionsTable.Columns ["SpaceId"];
        functionSpaceNameColumn = functionsTable.Columns ["SpaceName"];
        functionTypeColumn = functionsTable.Columns ["FunctionType"];
        functionNumberColumn = functionsTable.Columns ["Number"];
        functionNameColumn = functionsTable.Columns ["Name"];
        functionCommentColumn = functionsTable.Columns ["Comment"];
        functionDescriptionColumn = functionsTable.Columns ["Description"];
        functionCompletionStatusColumn = functionsTable.Columns ["CompletionStatus"];
        functionGroupAddressesColumn = functionsTable.Columns ["GroupAddresses"];
      }

      // Only the first installation is used; a newly created one gets the id of the project plus
      // "-0", so ProjectId "P1" gives "P1-0".
      var installation = project.Installations.FirstOrDefault ();
      if (installation == null)
      {
        installation = new InstallationData ();
        if (project.ProjectInformation != null && project.ProjectInformation.ProjectId != null)
          installation.Id = project.ProjectInformation.ProjectId + "-0";
        project.AddInstallation (installation);
      }

      if (spacesTable != null)
      {

        // Holds the current chain of ancestors; its count equals the depth of the most recently
        // placed space.
        var spaceStack = new Stack<BuildingPartData> ();

        foreach (DataRow spaceRow in spacesTable.Rows.Cast<DataRow> ())
        {
          var spaceId = spaceIdColumn != null ? ParseString (spaceRow [spaceIdColumn], true) : null;
          // A missing Level column passes null with 0 as the fallback, which places every row at
          // the installation root.
          var spaceLevel = ParseInt (spaceLevelColumn != null ? spaceRow [spaceLevelColumn] : null, 0);
          var spaceType = spaceTypeColumn != null ? ParseString (spaceRow [spaceTypeColumn], true) : null;
          var spaceNumber = spaceNumberColumn != null ? ParseString (spaceRow [spaceNumberColumn], true) : null;
          var spaceName = spaceNameColumn != null ? ParseString (spaceRow [spaceNameColumn], true) : null;
          var spaceUsage = spaceUsageColumn != null ? ParseString (spaceRow [spaceUsageColumn], true) : null;
          var spaceComment = spaceCommentColumn != null ? ParseString (spaceRow [spaceCommentColumn], true) : null;
          var spaceDescription = spaceDescriptionColumn != null ? ParseString (spaceRow [spaceDescriptionColumn], true) : null;
          var spaceCompletionStatus = ParseEnum<CompletionStatus> (spaceCompletionStatusColumn != null ? spaceRow [spaceCompletionStatusColumn] : null,
                                                                  CompletionStatus.Undefined, context.CompletionStatusTextConverter);
          var space = new BuildingPartData
          {
            Id = spaceId,
            Type = ParseEnum (spaceType, spaceLevel == 0 ? BuildingPartType.Building : BuildingPartType.Room, context.BuildingPartTextConverter),
            Number = spaceNumber,
            Name = spaceName,
            Comment = spaceComment,
            Usage = spaceUsage,
            Description = spaceDescription,
            CompletionStatus = spaceCompletionStatus
          };

          // Ids go into the map without a duplicate check, while names keep only the first space
          // that used them.
          if (spaceId != null)
            context.IdToBuildingPart.Add (spaceId, space);
          if (spaceName != null && !context.NameToBuildingPart.ContainsKey (spaceName))
            context.NameToBuildingPart.Add (spaceName, space);

          // Pops back to the parent depth; levels 0,1,2,1 give A at the root, B under A, C under
          // B, then D under A after C and B are popped.
          while (spaceLevel < spaceStack.Count)
            spaceStack.Pop ();

          // A level deeper than the stack, such as 3 right after a level-0 row, attaches to the
          // current top instead of failing.
          if (spaceLevel == 0 || !spaceStack.Any ())
            installation.AddSpace (space);
          else
            spaceStack.Peek ().AddSpace (space);

          spaceStack.Push (space);

          if (functionsTable != null)
          {

            // Every unclaimed function row is tested against this space, so a row goes to the
            // first matching space in table order; the cost grows with spaces times function rows.
            for (var i = 0; i < functionsTable.Rows.Count; i++)
            {
              if (trackedFunctionRowIndices.Contains (i))
                continue;
              var functionRow = functionsTable.Rows [i];
              var function = TransformFunctionsFromDataSet (context, functionRow, installation, space,
                                                            functionSpaceIdColumn, functionSpaceNameColumn, functionTypeColumn, functionGroupAddressesColumn,
                                                            functionIdColumn, functionNumberColumn, functionNameColumn, functionCommentColumn, functionDescriptionColumn, functionCompletionStatusColumn);
              if (function != null)
              {
                space.AddBuildingFunction (function);
                trackedFunctionRowIndices.Add (i);
              }
            }
          }
        }
      }

      if (functionsTable != null)
      {

        // Handles rows no placed space claimed: a SpaceId that matched no space is retried here by
        // name, which the first pass never does for such rows.
        for (var i = 0; i < functionsTable.Rows.Count; i++)
        {
          if (trackedFunctionRowIndices.Contains (i))
            continue;
          var functionRow = functionsTable.Rows [i];
          BuildingPartData functionSpace = null;
          string functionSpaceId = null;
          // The value must be a string or DBNull; the cast throws for other types.
          if (functionSpaceIdColumn != null && !functionRow.IsNull (functionSpaceIdColumn))
            functionSpaceId = (string) functionRow [functionSpaceIdColumn];
          if (!string.IsNullOrEmpty (functionSpaceId))
            functionSpace = installation.AllDescendentBuildingParts.FirstOrDefault (a => a.Id == functionSpaceId);
          if (functionSpace == null)
          {
            string functionSpaceName = null;
            if (functionSpaceNameColumn != null && !functionRow.IsNull (functionSpaceNameColumn))
              functionSpaceName = (string) functionRow [functionSpaceNameColumn];
            if (!string.IsNullOrEmpty (functionSpaceName))
            {
              // Because rooms created below join the tree, later rows with the same unknown
              // SpaceName find and share that same room.
              functionSpace = installation.AllDescendentBuildingParts.FirstOrDefault (a => a.Name == functionSpaceName);
              if (functionSpace == null)
              {
                // A new room goes under the installation's first building part, or under a new
                // untyped-name Building when the installation has none.
                var building = installation.BuildingParts.FirstOrDefault ();
                if (building == null)
                {
                  building = new BuildingPartData
                  {
                    Type = BuildingPartType.Building
                  };
                  installation.AddSpace (building);
                }
                functionSpace = new BuildingPartData
                {
                  Type = BuildingPartType.Room,
                  Name = functionSpaceName,
                };
                building.AddSpace (functionSpace);
              }
            }
          }
          // Rows with neither a resolvable SpaceId nor a SpaceName are dropped and never attached
          // anywhere. The space is already resolved, so no building part is passed for the check.
          if (functionSpace != null)
          {
            var function = TransformFunctionsFromDataSet (context, functionRow, installation, null,
                                                          functionSpaceIdColumn, functionSpaceNameColumn, functionTypeColumn, functionGroupAddressesColumn,
                                                          functionIdColumn, functionNumberColumn, functionNameColumn, functionCommentColumn, functionDescriptionColumn, functionCompletionStatusColumn);
            if (function != null)
            {
              functionSpace.AddBuildingFunction (function);
              trackedFunctionRowIndices.Add (i);
            }
          }
        }
      }
    }

    /// <summary>
    /// Builds one BuildingFunctionData from a Function row; when buildingPart is given it first
    /// acts as a filter and returns null for rows that belong elsewhere.
    /// </summary>
    private static BuildingFunctionData TransformFunctionsFromDataSet (
      TransformFromDataSetContext context, DataRow functionRow, InstallationData installation, BuildingPartData buildingPart,
      DataColumn functionSpaceIdColumn, DataColumn functionSpaceNameColumn,
      DataColumn functionTypeColumn, DataColumn functionGroupAddressesColumn,
      DataColumn functionIdColumn, DataColumn functionNumberColumn, DataColumn functionNameColumn,
      DataColumn functionCommentColumn, DataColumn functionDescriptionColumn, DataColumn functionCompletionStatusColumn)
    {
      string functionSpaceId = null;
      if (functionSpaceIdColumn != null && !functionRow.IsNull (functionSpaceIdColumn))
        functionSpaceId = (string) functionRow [functionSpaceIdColumn];
      // The filter returns before any group address is created, so a rejected row leaves the
      // installation unchanged; past it the method always returns a function.
      if (buildingPart != null)
      {
        // A non-empty SpaceId decides alone; SpaceName is only compared when SpaceId is empty, and
        // a row with neither is rejected.
        if (!string.IsNullOrEmpty (functionSpaceId))
        {
          if (functionSpaceId != buildingPart.Id)
            return null;
        }
        else
        {
          string functionSpaceName = null;
          if (functionSpaceNameColumn != null && !functionRow.IsNull (functionSpaceNameColumn))
            functionSpaceName = (string) functionRow [functionSpaceNameColumn];
          if (!string.IsNullOrEmpty (functionSpaceName))
          {
            if (functionSpaceName != buildingPart.Name)
              return null;
          }
          else
            return null;
        }
      }

      // The external function type text is mapped to its internal form through the context
      // converter before it is stored.
      var functionType = functionTypeColumn != null ? ParseString (functionRow [functionTypeColumn], true) : null;
      if (functionType != null)
        functionType = context.FunctionTypeTextConverter.ExternalToInternal (functionType);

      var functionGroupAddresses = functionGroupAddressesColumn != null ? ParseString (functionRow [functionGroupAddressesColumn], true) : null;

      var function = new BuildingFunctionData
      {
        Id = functionIdColumn != null ? ParseString (functionRow [functionIdColumn], true) : null,
        FunctionType = functionType,
        Number = functionNumberColumn != null ? ParseString (functionRow [functionNumberColumn], true) : null,
        Name = functionNameColumn != null ? ParseString (functionRow [functionNameColumn], true) : null,
        Comment = functionCommentColumn != null ? ParseString (functionRow [functionCommentColumn], true) : null,
        Description = functionDescriptionColumn != null ? ParseString (functionRow [functionDescriptionColumn], true) : null,
        CompletionStatus = ParseEnum<CompletionStatus> (functionCompletionStatusColumn != null ? functionRow [functionCompletionStatusColumn] : null,
                                                        CompletionStatus.Undefined, context.CompletionStatusTextConverter)
      };

      if (functionGroupAddresses != null)
      {
        // Each regex match gives one address in the named group "addr" and an optional role in
        // "role"; a null or empty GroupAddresses value adds no references.
        var functionGroupAddressMatches = FunctionGroupAddressRegex.Matches (functionGroupAddresses);
        foreach (Match functionGroupAddressMatch in functionGroupAddressMatches)
        {
          var address = ParseGroupAddress (functionGroupAddressMatch.Groups ["addr"].Value);
          string role = null;

          if (functionGroupAddressMatch.Groups ["role"].Success)
            role = context.RoleNameTextConverter.ExternalToInternal (functionGroupAddressMatch.Groups ["role"].Value);

          // Group addresses are shared per installation by address value, so two functions naming
          // the same address reference one GroupAddressData.
          var groupAddress = installation.GroupAddresses.FirstOrDefault (a => a.Address == address);
          if (groupAddress == null)
          {
            // A new group address takes the role as its name, or a single space when the match has
            // no role.
            groupAddress = new GroupAddressData (address)
            {
              Name = role ?? " ",
              Id = CreateLocalId ()
            };
            installation.AddGroupAddress (groupAddress);
          }
          else if (groupAddress.Id == null)
            groupAddress.Id = CreateLocalId ();
          var functionRef = new GroupAddressRefData
          {
            RefId = groupAddress.Id
          };
          // The role is also kept per reference, so different functions can use the same address
          // with different roles.
          if (role != null)
            functionRef.Role = role;
          function.AddGroupAddressRef (functionRef);
        }
      }

      return function;
    }

    /// <summary>
    /// Reads the Trade table into the installation's trade tree with the same level-stack rule as
    /// spaces; function rows are not involved.
    /// </summary>
    private static void TransformTradesFromDataSet (TransformFromDataSetContext context, DataSet dataSet, ProjectData project)
    {
      DataTable tradesTable = dataSet.Tables ["Trade"];
      // Unlike spaces, a missing Trade table returns before any installation is created.
      if (tradesTable == null)
      {
        return;
      }

      DataColumn tradeIdColumn = tradesTable.Columns ["Id"];
      DataColumn tradeLevelColumn = tradesTable.Columns ["Level"];
      DataColumn tradeNumberColumn = tradesTable.Columns ["Number"];
      DataColumn tradeNameColumn = tradesTable.Columns ["Name"];
      DataColumn tradeCommentColumn = tradesTable.Columns ["Comment"];
      DataColumn tradeDescriptionColumn = tradesTable.Columns ["Description"];
      DataColumn tradeCompletionStatusColumn = tradesTable.Columns ["CompletionStatus"];

      // Creates the installation exactly as the space transform does, so whichever transform runs
      // first creates it and the other reuses it.
      var installation = project.Installations.FirstOrDefault ();
      if (installation == null)
      {
        installation = new InstallationData ();
        if (project.ProjectInformation != null && project.ProjectInformation.ProjectId != null)
          installation.Id = project.ProjectInformation.ProjectId + "-0";
        project.AddInstallation (installation);
      }

      var tradeStack = new Stack<TradeData> ();

      foreach (DataRow tradeRow in tradesTable.Rows.Cast<DataRow> ())
      {
        var tradeId = tradeIdColumn != null ? ParseString (tradeRow [tradeIdColumn], true) : null;
        var tradeLevel = ParseInt (tradeLevelColumn != null ? tradeRow [tradeLevelColumn] : null, 0);
        var tradeNumber = tradeNumberColumn != null ? ParseString (tradeRow [tradeNumberColumn], true) : null;
        var tradeName = tradeNameColumn != null ? ParseString (tradeRow [tradeNameColumn], true) : null;
        var tradeComment = tradeCommentColumn != null ? ParseString (tradeRow [tradeCommentColumn], true) : null;
        var tradeDescription = tradeDescriptionColumn != null ? ParseString (tradeRow [tradeDescriptionColumn], true) : null;
        var tradeCompletionStatus = ParseEnum<CompletionStatus> (tradeCompletionStatusColumn != null ? tradeRow [tradeCompletionStatusColumn] : null,
                                                                 CompletionStatus.Undefined, context.CompletionStatusTextConverter);
        var trade = new TradeData
        {
          Id = tradeId,
          Number = tradeNumber,
          Name = tradeName,
          Comment = tradeComment,
          Description = tradeDescription,
          CompletionStatus = tradeCompletionStatus
        };

        if (tradeId != null)
          context.IdToTrade.Add (tradeId, trade);
        // As with spaces, trade ids are added without a duplicate check, while each name maps to
        // the first trade that used it.
        if (tradeName != null && !context.NameToTrade.ContainsKey (tradeName))
          context.NameToTrade.Add (tradeName, trade);

        // Levels 0,1,1 put the first trade at the root and both later trades under it, since the
        // third row pops its sibling first.
        while (tradeLevel < tradeStack.Count)
          tradeStack.Pop ();

        if (tradeLevel == 0 || !tradeStack.Any ())
          installation.AddTrade (trade);
        else
          tradeStack.Peek ().AddTrade (trade);

        tradeStack.Push (trade);

      }
    }
  }
}
