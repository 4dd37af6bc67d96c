/*
 * Converts project data between a PDE XML file, held as a ProjectData object, and an ADO.NET
 * DataSet of flat tables. Load and Save move ProjectData to and from disk, CreateSchema builds the
 * tables and the relations among them, and TransformFromDataSet walks those tables in a fixed
 * order to rebuild a ProjectData tree. The transform steps share one TransformFromDataSetContext
 * for datapoint type lookups. They put group ranges and group addresses into the project's first
 * installation, creating it when none exists. Group address rows can also produce group range
 * rows, which are then fed back through the range step.
 */
namespace ProjectDataExchangeConverter
{
  using System;
  using System.Collections.Generic;
  using System.Data;
  using System.IO;
  using System.Linq;
  using System.Reflection;
  using System.Text.RegularExpressions;

  using Lorvinor.Ets4Addins.ProjectDataExchange.XmlData;
  using Knx.Ets.Common.Types.Enumerations;

  public partial class PdeXmlDocument
  {
    /// <summary>
    /// Sets the project data of the PDE XML document
    /// </summary>
    /// <param name="projectData">The project Data</param>
    internal PdeXmlDocument(ProjectData projectData)
    {
      this.Data = projectData;
    }

    /// <summary>
    /// Gets the project data in this document.
    /// </summary>
    public ProjectData Data { get; }

    /// <summary>
    /// Loads a PDE XML document from an XML file.
    /// </summary>
    /// <param name="path">The path to the file to load.</param>
    /// <returns>A <see cref="PdeXmlDocument"/> instance.</returns>
    public static PdeXmlDocument Load(string path)
    {
      // Only InvalidOperationException is translated here; any other exception from
      // ProjectData.Load reaches the caller unchanged.
      try
      {
        return new PdeXmlDocument(ProjectData.Load(path));
      }
      catch (InvalidOperationException ex)
      {
        // Path.GetFullPath makes a relative path absolute against the current directory, because
        // the Uri constructor rejects a relative string; the original exception is kept as the
        // inner exception.
        throw new FileFormatException(
            new Uri(Path.GetFullPath(path)),
            string.Format(Properties.Resources.UnexpectedFileFormat, path),
            ex);
      }
    }

    /// <summary>
    /// Saves the PDE XML data to an XML file.
    /// </summary>
    /// <param name="path">The path where to save the file.</param>
    public void Save(string path)
    {
      // Writes whatever Data holds at the time of the call; this class adds no checks of its own.
      this.Data.Save(path);
    }

    #region Schema

    /// <summary>
    /// Adds twelve tables and seven relations to the given DataSet. The tables must be added before
    /// the relations, because each DataRelation ties together columns of tables that already belong
    /// to the same DataSet. Calling this twice on one DataSet fails on the duplicate table names.
    /// </summary>
    internal static void CreateSchema(DataSet dataSet)
    {
      var projectInformationTable = new DataTable("ProjectInformation");
      projectInformationTable.Columns.AddRange(new[]
      {
        // PROJECT
        new DataColumn("ProjectGuid", typeof(string)),
        new DataColumn("GroupAddressStyle", typeof(string)),
        new DataColumn("Name", typeof(string)),
        new DataColumn("ProjectId", typeof(string)),
      });
      dataSet.Tables.Add(projectInformationTable);

      var deviceTable = new DataTable("Device");
      deviceTable.Columns.AddRange(new[]
      {
        // DEVICE
        new DataColumn("Id", typeof(string))
        {
          // Unique adds a UniqueConstraint and AllowDBNull forbids empty Ids, so a second row with
          // the same device Id, or a row without an Id, is rejected; the relations below also need
          // this column unique as their parent key.
          AllowDBNull = false,
          Unique = true,
        },
        new DataColumn("Address", typeof(string)),
        new DataColumn("LineSegmentNumber", typeof(int)),
        new DataColumn("Name", typeof(string)),
        new DataColumn("SpaceId", typeof(string)),
        new DataColumn("SpaceName", typeof(string)),
        new DataColumn("SpacePath", typeof(string)),
        new DataColumn("TradeId", typeof(string)),
        new DataColumn("TradeName", typeof(string)),
        new DataColumn("TradePath", typeof(string)),
        new DataColumn("Comment", typeof(string)),
        new DataColumn("Description", typeof(string)),
        new DataColumn("CompletionStatus", typeof(string)),
        new DataColumn("SerialNumber", typeof(string)),
        new DataColumn("Manufacturer", typeof(string)),
        new DataColumn("Product", typeof(string)),
        new DataColumn("OrderNumber", typeof(string)), // native device hardware
        new DataColumn("ApplicationProgram", typeof(string)), // native device
        new DataColumn("IndividualAddressLoaded", typeof(bool)),
        new DataColumn("ApplicationProgramLoaded", typeof(bool)),
        new DataColumn("ParametersLoaded", typeof(bool)),
        new DataColumn("CommunicationPartLoaded", typeof(bool)),
        new DataColumn("MediumConfigLoaded", typeof(bool)),
        new DataColumn("TemplateDeviceId", typeof(string)),
        new DataColumn("TemplateDeviceName", typeof(string)), // added in PDE 2.5.1, i.e. 1.7.0004
        new DataColumn("TemplateDeviceAddress", typeof(string)), // added in PDE 2.5.1, i.e. 1.7.0004
        new DataColumn("GroupAddresses", typeof(string)), // will hold an owned list of group addresses (CSV)
        new DataColumn("UsesPlugins", typeof(bool)),
        new DataColumn("RequiresExternalSoftware", typeof(bool)),
        new DataColumn("HardwareProgramRefId", typeof(string)),
        new DataColumn("ProductRefId", typeof(string)),
        new DataColumn("ManufacturerRefId", typeof(string)),
        new DataColumn("ManufacturerId", typeof(int)),
        new DataColumn("ApplicationProgramNumber", typeof(string)),
        new DataColumn("ApplicationProgramVersion", typeof(string)), // PD did not use PDE 2.6 yet. It will be 0.
      });
      dataSet.Tables.Add(deviceTable);

      var ipConfigTable = new DataTable("IPConfig");
      ipConfigTable.Columns.AddRange(new[]
      {
        // NativeDevice.IPConfig
        new DataColumn("DeviceId", typeof(string)),
        new DataColumn("DeviceAddress", typeof(string)),
        new DataColumn("DeviceLineSegmentNumber", typeof(int)),
        new DataColumn("DeviceName", typeof(string)),
        new DataColumn("DeviceDescription", typeof(string)),
        new DataColumn("Assign", typeof(string)), // IPConfigAssign (Off, BootP, DHCP, Manual)
        new DataColumn("IpAddress", typeof(string)),
        new DataColumn("DefaultGateway", typeof(string)),
        new DataColumn("SubnetMask", typeof(string)),
        new DataColumn("MacAddress", typeof(string)),
      });
      dataSet.Tables.Add(ipConfigTable);

      var channelTable = new DataTable("Channel");
      // Unlike Device.Id, channel Ids may repeat or be absent, so several channel rows can share
      // one Id.
      channelTable.Columns.AddRange(new[]
      {
        // NativeDevice.Channel
        new DataColumn("DeviceId", typeof(string)),
        new DataColumn("Id", typeof(string))
        {
          AllowDBNull = true,
          Unique = false,
        },
        new DataColumn("DeviceAddress", typeof(string)),
        new DataColumn("DeviceLineSegmentNumber", typeof(int)),
        new DataColumn("DeviceName", typeof(string)),

        new DataColumn("Manufacturer", typeof(string)),
        new DataColumn("Product", typeof(string)),
        new DataColumn("OrderNumber", typeof(string)), // native channel hardware
        new DataColumn("ApplicationProgram", typeof(string)), // native channel shares program with native device
        new DataColumn("TemplateDeviceName", typeof(string)),

        new DataColumn("ChannelName", typeof(string)),
        new DataColumn("GroupAddresses", typeof(string)),
        new DataColumn("Function", typeof(string)), // not actually used by PD yet
      });
      dataSet.Tables.Add(channelTable);

      var groupObjectTable = new DataTable("GroupObject");
      groupObjectTable.Columns.AddRange(new[]
      {
        // NativeDevice.ChannelGroup.GroupObject
        new DataColumn("DeviceId", typeof(string)),
        new DataColumn("DeviceAddress", typeof(string)),
        new DataColumn("DeviceLineSegmentNumber", typeof(int)),
        new DataColumn("DeviceName", typeof(string)),

        new DataColumn("ChannelName", typeof(string)),

        new DataColumn("Number", typeof(int)),
        new DataColumn("Size", typeof(string)),
        new DataColumn("Text", typeof(string)),
        new DataColumn("FunctionText", typeof(string)),
        new DataColumn("Description", typeof(string)),
        new DataColumn("GroupAddresses", typeof(string)), // will hold a shared list of group addresses (CSV)
        new DataColumn("Priority", typeof(string)),
        new DataColumn("ReadFlag", typeof(string)),
        new DataColumn("WriteFlag", typeof(string)),
        new DataColumn("ReadOnInitFlag", typeof(string)),
        new DataColumn("TransmitFlag", typeof(string)),
        new DataColumn("CommunicationFlag", typeof(string)),
        new DataColumn("UpdateFlag", typeof(string)),
        new DataColumn("Flags", typeof(string)), // used to be a CSV list - now will always show '-' or 'CRWTUI'.

        new DataColumn("DeviceDescription", typeof(string)), // added in PDE 2.5.1, i.e. 1.7.0004

        // new combined addition:
        new DataColumn("ComObjectRefId", typeof(string))
        {
          AllowDBNull = true,
        },
      });
      dataSet.Tables.Add(groupObjectTable);

      var paramsTable = new DataTable("DeviceParameter");
      paramsTable.Columns.AddRange(new[]
      {
        // NativeDevice.ChannelGroup.GroupObject
        new DataColumn("DeviceId", typeof(string)),
        new DataColumn("DeviceAddress", typeof(string)),
        new DataColumn("DeviceLineSegmentNumber", typeof(int)),
        new DataColumn("DeviceName", typeof(string)),
        new DataColumn("DeviceDescription", typeof(string)), // added in PDE 2.5.1, i.e. 1.7.0004

        new DataColumn("RefId", typeof(string)),
        new DataColumn("ApplProgIndex", typeof(string)),
        new DataColumn("Name", typeof(string)),
        new DataColumn("Text", typeof(string)),
        new DataColumn("Type", typeof(string)),
        new DataColumn("Value", typeof(string)),
      });
      dataSet.Tables.Add(paramsTable);

      // 4.0: GroupAddress merges GroupAddress and GroupAddressRange
      var gaTable = new DataTable("GroupAddress");
      gaTable.Columns.AddRange(new[]
      {
        // Installation.GroupAddressRange.GroupAddress + Installation.GroupAddressRange
        new DataColumn("Id", typeof(string))
        {
          // As with devices, every group address row needs an Id and no two rows may share one.
          AllowDBNull = false,
          Unique = true,
        },
        new DataColumn("Address", typeof(string)), // not used for group ranges
        new DataColumn("Name", typeof(string)), // not used for group ranges
        new DataColumn("DatapointType", typeof(string)), // not used for group ranges
        new DataColumn("Size", typeof(string)), // not used for group ranges
        new DataColumn("Comment", typeof(string)),
        new DataColumn("Description", typeof(string)),
        new DataColumn("Unfiltered", typeof(bool)),
        new DataColumn("Central", typeof(bool)), // not used for group ranges
        new DataColumn("Global", typeof(bool)), // not used for group ranges
        new DataColumn("MainGroupName", typeof(string)), // not used for group ranges
        new DataColumn("MiddleGroupName", typeof(string)), // not used for group ranges
      });
      dataSet.Tables.Add(gaTable);

      // Installation.BuildingPart
      var spaceTable = new DataTable("Space");
      spaceTable.Columns.AddRange(new[]
      {
        // BuildingPart (Space) Id
        new DataColumn("Id", typeof(string))
        {
          // Level in Space and Trade defaults to 0, so a row added without a level is a top-level
          // entry; SpaceType has no default and must be set on every space row.
          AllowDBNull = false,
          Unique = true,
        },
        // BuildingPart (Space) Level
        new DataColumn("Level", typeof(int))
        {
          AllowDBNull = false,
          DefaultValue = 0,
        },
        // FunctionalEntityType or SpaceType
        new DataColumn("SpaceType", typeof(string))
        {
          AllowDBNull = false,
        },
        // BuildingPart (Space) SerialNumber
        new DataColumn("Usage", typeof(string)),
        new DataColumn("Number", typeof(string)),
        // BuildingPart (Space) Comment
        new DataColumn("Name", typeof(string)),
        new DataColumn("Comment", typeof(string)),
        new DataColumn("Description", typeof(string)),
        new DataColumn("CompletionStatus", typeof(string)),
      });
      dataSet.Tables.Add(spaceTable);

      // EntityData
      var functionTable = new DataTable("Function");
      functionTable.Columns.AddRange(new[]
      {
        // BuildingPart (Space) Id
        new DataColumn("Id", typeof(string))
        {
          AllowDBNull = false,
          Unique = true,
        },
        new DataColumn("SpaceId", typeof(string)),
        new DataColumn("SpaceName", typeof(string)),
        // BuildingPart (Space) SpaceType
        new DataColumn("FunctionType", typeof(string)),
        new DataColumn("Number", typeof(string)),
        // BuildingPart (Space) Name
        new DataColumn("Name", typeof(string)),
        new DataColumn("Comment", typeof(string)),
        new DataColumn("Description", typeof(string)),
        new DataColumn("CompletionStatus", typeof(string)),
        new DataColumn("GroupAddresses", typeof(string)), // will hold a shared list of group addresses (CSV)
        new DataColumn("Channels", typeof(string)), // CSV list of channels
      });
      dataSet.Tables.Add(functionTable);

      var tradeTable = new DataTable("Trade");
      tradeTable.Columns.AddRange(new[]
      {
        // Installation.DeviceTrade
        // BuildingPart (Space) Id
        new DataColumn("Id", typeof(string))
        {
          AllowDBNull = false,
          Unique = true,
        },
        // BuildingPart (Space) Level
        new DataColumn("Level", typeof(int))
        {
          AllowDBNull = false,
          DefaultValue = 0,
        },
        // BuildingPart (Space) SerialNumber
        new DataColumn("Number", typeof(string)),
        // BuildingPart (Space) Comment
        new DataColumn("Name", typeof(string)),
        new DataColumn("Comment", typeof(string)),
        new DataColumn("Description", typeof(string)),
        new DataColumn("CompletionStatus", typeof(string)),
      });
      dataSet.Tables.Add(tradeTable);

      // not exported by PDE; only by this converter.
      var ranges = new DataTable("GroupRange");
      // The column order here is relied on: TransformGroupAddressesFromDataSet adds rows
      // positionally as Id, Level, Address, Name, Comment, Description, Unfiltered, so reordering
      // or inserting columns would shift those values into the wrong columns.
      ranges.Columns.AddRange(new[]
      {
        new DataColumn("Id", typeof(string))
        {
          AllowDBNull = false,
          Unique = true,
        },
        new DataColumn("Level", typeof(int)),
        new DataColumn("Address", typeof(string)), // not used for group ranges
        new DataColumn("Name", typeof(string)), // not used for group ranges
        new DataColumn("Comment", typeof(string)),
        new DataColumn("Description", typeof(string)),
        new DataColumn("Unfiltered", typeof(bool)),
      });
      dataSet.Tables.Add(ranges);

      // LowLevelDeviceSummary
      var productTable = new DataTable("Product");
      productTable.Columns.AddRange(new[]
      {
        new DataColumn("Hardware2ProgramRefId", typeof(string))
        {
          // This column must be set but may repeat, so several product rows can share one
          // hardware-to-program reference.
          AllowDBNull = false,
          Unique = false,
        },
        new DataColumn("ProductRefId", typeof(string)),

        // combined new fields:
        new DataColumn("ProductName", typeof(string)), // can be empty!
        new DataColumn("OrderNumber", typeof(string)),
        new DataColumn("ManufacturerRefId", typeof(string)),
        new DataColumn("ManufacturerId", typeof(int)),
        new DataColumn("ManufacturerName", typeof(string)),

        new DataColumn("ApplicationName", typeof(string)),
        new DataColumn("ApplicationNumber", typeof(string)), //  for backward compatibility.
        new DataColumn("ApplicationVersion", typeof(string)), //  for backward compatibility. can be empty, e.g. "3065783280".

        new DataColumn("PeiProgramName", typeof(string)), // can be empty!
        new DataColumn("PeiProgramNumber", typeof(string)),
        new DataColumn("PeiProgramVersion", typeof(string)),

        new DataColumn("UsesPlugins", typeof(bool)), // added in 2.5.0
        new DataColumn("RequiresExternalSoftware", typeof(bool)), // added in 2.5.0

        new DataColumn("DeviceCounter", typeof(int)),
      });
      dataSet.Tables.Add(productTable);

      // Relations

      dataSet.Relations.Add(new DataRelation(
          "DeviceToGroupObjects",
          deviceTable.Columns["Id"],
          groupObjectTable.Columns["DeviceId"]));

      // Every relation here uses the three-argument constructor, which also creates constraints: a
      // unique constraint on the parent column and a foreign key on the child column. While the
      // DataSet enforces constraints, a child row whose DeviceId, SpaceId or TradeId matches no
      // parent row is rejected, while a null key is allowed.
      dataSet.Relations.Add(new DataRelation(
          "DeviceToParameters",
          deviceTable.Columns["Id"],
          paramsTable.Columns["DeviceId"]));

      dataSet.Relations.Add(new DataRelation(
          "DeviceToChannels",
          deviceTable.Columns["Id"],
          channelTable.Columns["DeviceId"]));

      dataSet.Relations.Add(new DataRelation(
          "SpaceToDevices",
          spaceTable.Columns["Id"],
          deviceTable.Columns["SpaceId"]));

      dataSet.Relations.Add(new DataRelation(
          "SpaceToFunctions",
          spaceTable.Columns["Id"],
          functionTable.Columns["SpaceId"]));

      dataSet.Relations.Add(new DataRelation(
          "TradeToDevices",
          tradeTable.Columns["Id"],
          deviceTable.Columns["TradeId"]));

      dataSet.Relations.Add(new DataRelation(
          "DeviceToIPConfig",
          deviceTable.Columns["Id"],
          ipConfigTable.Columns["DeviceId"]));
    }

    #endregion

    #region DataSet transform

    /// <summary>
    /// Transforms a <see cref="DataSet"/> into a <see cref="ProjectData"/> instance.
    /// </summary>
    /// <param name="dataSet">A PDE XML dataset.</param>
    /// <returns>A <see cref="ProjectData"/> instance.</returns>
    public static ProjectData TransformFromDataSet(DataSet dataSet)
    {
      /////////////////////
      // CREATE RESOURCE //
      /////////////////////

      var project = new ProjectData
      {
        CreatedBy = Properties.Resources.Title,
        ToolVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
      };

      // Initialize DatapointType converters.
      var context = new TransformFromDataSetContext();

      // The order matters. Project information comes first because the range and address steps
      // read ProjectInformation.ProjectId when they create an installation. Group ranges come
      // before group addresses because the address step only derives ranges when the installation
      // has none yet.
      TransformProjectInformationFromDataSet(context, dataSet, project);
      TransformGroupRangesFromDataSet(context, dataSet, project);
      TransformGroupAddressesFromDataSet(context, dataSet, project);
      TransformSpacesFromDataSet(context, dataSet, project);
      TransformTradesFromDataSet(context, dataSet, project);
      TransformDevicesFromDataSet(context, dataSet, project);
      TransformIPConfigsFromDataSet(context, dataSet, project);
      TransformParametersFromDataSet(context, dataSet, project);
      TransformGroupObjectsFromDataSet(context, dataSet, project);
      TransformChannelsFromDataSet(context, dataSet, project);
      TransformProductsFromDataSet(context, dataSet, project);

      return project;
    }

    /// <summary>
    /// Reads only the first ProjectInformation row and sets project.ProjectInformation from it; a
    /// missing or empty table leaves ProjectInformation untouched. A missing column yields a null
    /// value instead of an exception.
    /// </summary>
    private static void TransformProjectInformationFromDataSet(
        TransformFromDataSetContext context,
        DataSet dataSet,
        ProjectData project)
    {
      var projectInformationTable = dataSet.Tables["ProjectInformation"];
      if (projectInformationTable == null)
      {
        return;
      }

      if (projectInformationTable.Rows.Count < 1)
      {
        return;
      }

      var row = projectInformationTable.Rows[0];

      DataColumn projectGuidCol = projectInformationTable.Columns["ProjectGuid"];
      DataColumn groupAddressStyleCol = projectInformationTable.Columns["GroupAddressStyle"];
      DataColumn nameCol = projectInformationTable.Columns["Name"];
      DataColumn projectIdCol = projectInformationTable.Columns["ProjectId"];

      string projectGuid = projectGuidCol != null ? ParseString(row[projectGuidCol], true) : null;
      string groupAddressStyleString = ParseString(groupAddressStyleCol != null ? row[groupAddressStyleCol] : null, true);
      // The style defaults to ThreeLevel and changes only on an exact, case-sensitive match with
      // the enum names Free or TwoLevel, so "free", "ThreeLevel" or an unknown word all give
      // ThreeLevel.
      GroupAddressStyle groupAddressStyle = GroupAddressStyle.ThreeLevel;
      if (!string.IsNullOrEmpty(groupAddressStyleString))
      {
        if (groupAddressStyleString.Equals(GroupAddressStyle.Free.ToString()))
        {
          groupAddressStyle = GroupAddressStyle.Free;
        }
        else if (groupAddressStyleString.Equals(GroupAddressStyle.TwoLevel.ToString()))
        {
          groupAddressStyle = GroupAddressStyle.TwoLevel;
        }
      }

      string name = nameCol != null ? ParseString(row[nameCol], true) : null;
      string projectId = projectIdCol != null ? ParseString(row[projectIdCol], true) : null;

      // Update project data with project information
      project.ProjectInformation = new ProjectInformationData
      {
        ProjectGuid = projectGuid,
        GroupAddressStyle = groupAddressStyle,
        ProjectId = projectId,
      };

      // An empty or missing name is not assigned, so Name keeps the value ProjectInformationData
      // starts with.
      if (!string.IsNullOrEmpty(name))
      {
        project.ProjectInformation.Name = name;
      }
    }

    /// <summary>
    /// Builds the group range tree of the first installation from GroupRange rows, which must list
    /// parents before their children. A stack holds the chain of the most recent range at each
    /// level, so each row's level picks its parent. TransformGroupAddressesFromDataSet calls this a
    /// second time after it has filled the table with derived rows.
    /// </summary>
    private static void TransformGroupRangesFromDataSet(
        TransformFromDataSetContext context,
        DataSet dataSet,
        ProjectData project)
    {
      var groupRangeTable = dataSet.Tables["GroupRange"];
      if (groupRangeTable == null) return;

      DataColumn idCol = groupRangeTable.Columns["Id"];
      DataColumn levelCol = groupRangeTable.Columns["Level"];
      DataColumn addressCol = groupRangeTable.Columns["Address"];
      DataColumn nameCol = groupRangeTable.Columns["Name"];
      DataColumn commentCol = groupRangeTable.Columns["Comment"];
      DataColumn descriptionCol = groupRangeTable.Columns["Description"];
      DataColumn unfilteredCol = groupRangeTable.Columns["Unfiltered"];

      // Ranges are stored in the first installation, create if there are not any.
      var installation = project.Installations.FirstOrDefault();
      if (installation == null)
      {
        installation = new InstallationData();
        if (project.ProjectInformation != null && project.ProjectInformation.ProjectId != null)
        {
          // With a ProjectId of "P" the new installation gets the Id "P-0"; without project
          // information the Id is left unset.
          installation.Id = project.ProjectInformation.ProjectId + "-0";
        }

        project.AddInstallation(installation);
      }

      // Keeps track of the last added folder for each level.
      var stack = new Stack<GroupRangeData>();

      // The stack is local, so each call starts a fresh walk; ranges added by an earlier call stay
      // in the installation, and new level-0 rows are added beside them.
      foreach (var item in groupRangeTable.Rows.Cast<DataRow>())
      {
        string id = idCol != null ? ParseString(item[idCol], true) : null;
        // The address then decides the level when it has no '-': "3" is level 0 and "3/1" is level
        // 1, whatever the Level column says. Only addresses containing '-', or missing ones, read
        // the Level column, passing the slash count, or 0 for no address, to ParseInt as its
        // fallback.
        string address = ParseString(addressCol != null ? item[addressCol] : null, true);

        // NOTE In version 0.7.0 of PDE, the level column is set to 1 for all
        // folders, although they can also have a level of 0. We therefore first
        // try to parse the group address itself to determine the level. Free-style ranges such
        // as "0-2047" carry no level in their address.
        int level = address != null && !address.Contains("-")
            ? address.Count(a => a == '/')
            : ParseInt(levelCol != null ? item[levelCol] : null, address != null ? address.Count(a => a == '/') : 0);

        string name = nameCol != null ? ParseString(item[nameCol], true) : null;
        string comment = commentCol != null ? ParseString(item[commentCol], true) : null;
        string description = descriptionCol != null ? ParseString(item[descriptionCol], true) : null;
        bool? unfiltered = ParseNullableBoolean(unfilteredCol != null ? item[unfilteredCol] : null);

        // Both bounds start at -1 and stay there for an empty address; a plain address at level 2
        // or deeper keeps rangeEnd at -1, because the switch below handles only levels 0 and 1.
        int rangeStart = -1;
        int rangeEnd = -1;
        string groupRangeAddress = null;
        if (!string.IsNullOrEmpty(address))
        {
          // x, x/x, x-x, x-x/x is group range
          if (address.Contains("-"))
          {
            // Free-style ranges take both bounds from the parsed pair and leave groupRangeAddress
            // null, so the range gets no Address.
            var range = ParseFreeGroupRange(address);
            rangeStart = range.Item1;
            rangeEnd = range.Item2;
          }
          else
          {
            rangeStart = ParseGroupRangeAddress(address);
            switch (level)
            {
              case 0:
                // A main group spans 2^11 = 2048 addresses and a middle group 2^8 = 256: a start
                // of 2048 gives 2048..4095 at level 0, or 2048..2303 at level 1.
                rangeEnd = rangeStart + (1 << 11) - 1;
                break;
              case 1:
                rangeEnd = rangeStart + (1 << 8) - 1;
                break;
            }

            // ETS returns 0/0/40 as range 1024, although 0/0/0 would be the actual start.
            if (rangeStart == 0)
            {
              // The end has already been computed by this point, so a level-0 range starting at 0
              // becomes 1..2047 rather than 0..2047.
              rangeStart++;
            }

            // Only the last segment is kept as the Address: "3/4" stores "4", and "3" stores "3".
            groupRangeAddress = address.Split('/').Last();
          }
        }

        var groupRange = new GroupRangeData
        {
          Id = id,
          Address = groupRangeAddress,
          RangeStart = (ushort)rangeStart,
          RangeEnd = (ushort)rangeEnd,
          Name = name,
          Comment = comment,
          Description = description,
          Unfiltered = unfiltered,
        };

        // Move focus to correct parent range
        while (level < stack.Count)
        {
          // Popping until the stack depth equals the level leaves the parent, at level minus one,
          // on top. With rows "1", "1/0", "2": "1" goes to the installation (depth 1), "1/0" finds
          // depth 1 and becomes a child of "1" (depth 2), and "2" pops both and goes back to the
          // installation.
          stack.Pop();
        }

        // An empty stack at a level above 0, as when a child row comes before any parent, also
        // attaches the range to the installation; a level that skips ahead attaches to the deepest
        // range on the stack.
        if (level == 0 || !stack.Any())
        {
          installation.AddGroupRange(groupRange);
        }
        else
        {
          stack.Peek().AddGroupRange(groupRange);
        }

        // Push most recently created range to stack.
        stack.Push(groupRange);
      }
    }

    /// <summary>
    /// Adds one GroupAddressData for each row with a parsable address to the first installation,
    /// and collects the main and middle group names from the same rows. If the GroupRange table
    /// exists but is empty, and the installation has no ranges yet, those names become GroupRange
    /// rows in the dataset and are run through TransformGroupRangesFromDataSet.
    /// </summary>
    private static void TransformGroupAddressesFromDataSet(
        TransformFromDataSetContext context,
        DataSet dataSet,
        ProjectData project)
    {
      var groupAddressTable = dataSet.Tables["GroupAddress"];
      if (groupAddressTable == null) return;

      // Keep track of ranges derived from group addresses to avoid duplication
      var derivedRanges = new Dictionary<string, string>();

      DataColumn idCol = groupAddressTable.Columns["Id"];
      DataColumn addressCol = groupAddressTable.Columns["Address"];
      DataColumn nameCol = groupAddressTable.Columns["Name"];
      DataColumn datapointTypeCol = groupAddressTable.Columns["DatapointType"];
      DataColumn sizeCol = groupAddressTable.Columns["Size"];
      DataColumn commentCol = groupAddressTable.Columns["Comment"];
      DataColumn descriptionCol = groupAddressTable.Columns["Description"];
      DataColumn unfilteredCol = groupAddressTable.Columns["Unfiltered"];
      DataColumn centralCol = groupAddressTable.Columns["Central"];
      DataColumn globalCol = groupAddressTable.Columns["Global"];
      DataColumn mainGroupCol = groupAddressTable.Columns["MainGroupName"];
      DataColumn middleGroupCol = groupAddressTable.Columns["MiddleGroupName"];

      // Group addresses are containerized in the first installation, create if there are not any.
      var installation = project.Installations.FirstOrDefault();
      // Same rule as in the range step; when the GroupRange table exists, that step has already
      // created the installation, and this branch finds it.
      if (installation == null)
      {
        installation = new InstallationData();
        if (project.ProjectInformation != null && project.ProjectInformation.ProjectId != null)
        {
          installation.Id = project.ProjectInformation.ProjectId + "-0";
        }

        project.AddInstallation(installation);
      }

      ////
      //// Group addresses
      ////
      foreach (var item in groupAddressTable.Rows.Cast<DataRow>())
      {
        // Columns missing from the table give null values, so a file without, say, MainGroupName
        // still loads.
        string id = idCol != null ? ParseString(item[idCol], true) : null;
        string address = addressCol != null ? ParseString(item[addressCol], true) : null;
        string datapointType = datapointTypeCol != null ? ParseString(item[datapointTypeCol], true) : null;
        string size = sizeCol != null ? ParseString(item[sizeCol], true) : null;
        string name = nameCol != null ? ParseString(item[nameCol], true) : null;
        string comment = commentCol != null ? ParseString(item[commentCol], true) : null;
        string description = descriptionCol != null ? ParseString(item[descriptionCol], true) : null;
        bool? unfiltered = unfilteredCol != null ? ParseNullableBoolean(item[unfilteredCol]) : null;
        bool? central = centralCol != null ? ParseNullableBoolean(item[centralCol]) : null;
        bool? global = globalCol != null ? ParseNullableBoolean(item[globalCol]) : null;
        string mainGroupName = mainGroupCol != null ? ParseString(item[mainGroupCol], true) : null;
        string middleGroupName = middleGroupCol != null ? ParseString(item[middleGroupCol], true) : null;

        // GroupAddresses
        if (!string.IsNullOrEmpty(address))
        {
          // Rows with an empty address are skipped without any log entry.
          ushort groupAddressAsNumber;
          string mainGroupAddress = null;
          string middleGroupAddress = null;
          try
          {
            groupAddressAsNumber = ParseGroupAddress(address);

            // The number is reformatted in three-level style only to split off its prefixes:
            // "1/2/3" gives main "1" and middle "1/2", and a result with two segments gives no
            // middle prefix.
            var addressSegments = new GroupAddressData(groupAddressAsNumber).Format(GroupAddressStyle.ThreeLevel, true).Split('/');
            if (addressSegments.Length >= 1)
            {
              mainGroupAddress = addressSegments[0];
            }

            if (addressSegments.Length > 2)
            {
              middleGroupAddress = $"{addressSegments[0]}/{addressSegments[1]}";
            }
          }
          catch (FormatException)
          {
            // A row whose address fails to parse is logged and skipped entirely: no group address
            // is added and its group names are not collected. Only FormatException is caught;
            // other exception types propagate.
            _log.ErrorFormat("{0} is no valid GroupAddress string", address);
            continue;
          }

          // Derive ranges from group-group addresses
          if (!string.IsNullOrEmpty(mainGroupName) && !string.IsNullOrEmpty(mainGroupAddress))
          {
            // When several rows give the same prefix different names, the name from the last such
            // row wins; removing and re-adding has the same effect as assigning through the
            // indexer.
            if (derivedRanges.TryGetValue(mainGroupAddress, out string existingName))
            {
              if (existingName != mainGroupName)
              {
                derivedRanges.Remove(mainGroupAddress);
                derivedRanges.Add(mainGroupAddress, mainGroupName);
              }
            }
            else
            {
              derivedRanges.Add(mainGroupAddress, mainGroupName);
            }
          }

          if (!string.IsNullOrEmpty(middleGroupName) && !string.IsNullOrEmpty(middleGroupAddress))
          {
            if (derivedRanges.TryGetValue(middleGroupAddress, out string existingName))
            {
              if (existingName != middleGroupName)
              {
                derivedRanges.Remove(middleGroupAddress);
                derivedRanges.Add(middleGroupAddress, middleGroupName);
              }
            }
            else
            {
              derivedRanges.Add(middleGroupAddress, middleGroupName);
            }
          }

          // Normalize DatapointType format
          if (!string.IsNullOrEmpty(datapointType))
          {
            // Empty datapoint types stay as they are. An exception thrown during normalisation is
            // not caught here and ends the whole transform.
            datapointType = NormalizeDatapointType(datapointType, context);
          }

          // The parsed number is stored rather than the address string, so the stored address does
          // not depend on how the cell was written.
          installation.AddGroupAddress(new GroupAddressData(groupAddressAsNumber)
          {
            Id = id,
            DatapointType = datapointType,
            Size = size,
            Name = name,
            Comment = comment,
            Description = description,
            Unfiltered = unfiltered,
            Central = central,
            Global = global,
          });
        }
      }

      ////
      //// Group ranges from group-group addresses
      ////
      var groupRangeTable = dataSet.Tables["GroupRange"];
      // Without a GroupRange table no ranges are derived, and the collected names are dropped.
      if (groupRangeTable == null) return;

      // Ranges are derived only when the installation has no ranges and the table has no rows, so
      // range rows from the file are never mixed with derived ones.
      if (!installation.GroupRanges.Any() && groupRangeTable.Rows.Count == 0)
      {
        // The range transform relies on parents coming before children, so the entries are taken
        // in address order: "01", "01/1", "01/2", "02".
        foreach (var newRange in derivedRanges.OrderBy(r => r.Key, StringComparer.Ordinal))
        {
          // Ordinal order puts each parent before its children because a prefix sorts first and
          // '/' sorts before every digit, giving "1", "1/2", "10" rather than "1", "10", "1/2".
          int level = 0;
          var levels = newRange.Key.Split('/');
          // Keys have one or two segments, so they map to levels 0 and 1; the range step
          // recomputes the same level from the slash count anyway.
          if (levels.Length == 1)
          {
            level = 0;
          }
          else if (levels.Length == 2)
          {
            level = 1;
          }

          // Values go in column order Id, Level, Address, Name, Comment, Description, Unfiltered.
          // The rows are added to the caller's DataSet, which is therefore changed as a side
          // effect.
          groupRangeTable.Rows.Add(CreateLocalId(), level, newRange.Key, newRange.Value, null, null, DBNull.Value);
        }

        if (groupRangeTable.Rows.Count > 0)
        {
          // Re-runs the range step on a table that now holds only derived rows, so each becomes a
          // range in the same installation; that step never calls back into this method, so the
          // recursion stops there.
          TransformGroupRangesFromDataSet(context, dataSet, project);
        }
      }
    }

    /// <summary>
    /// Turns a datapoint type into "DPT-main" or "DPST-main-sub" by trying each pattern in turn and
    /// using the first one that matches. A name lookup through the context's converter is the last
    /// resort.
    /// </summary>
    private static string NormalizeDatapointType(string datapointType, TransformFromDataSetContext context)
    {
      // We already have a monotonous string.
      if (datapointType.StartsWith("DPT-")
          || datapointType.StartsWith("DPST-"))
      {
        // Strings that already carry the target prefix are returned as they are, even if the
        // numbers after the prefix have leading zeros.
        return datapointType;
      }

      var match = NumericDatapointTypeRegex.Match(datapointType);
      if (match.Success)
      {
        if (match.Groups["sub"].Success)
        {
          // Convert.ToUInt16 drops leading zeros, so groups "009" and "001" give "DPST-9-1"; a
          // number above 65535 throws OverflowException, which nothing in this method catches.
          return string.Format(
              "DPST-{0}-{1}",
              Convert.ToUInt16(match.Groups["main"].Value),
              Convert.ToUInt16(match.Groups["sub"].Value));
        }
        else
        {
          return string.Format(
              "DPT-{0}",
              Convert.ToUInt16(match.Groups["main"].Value));
        }
      }

      // Then check for DPST-x.x or DPST-xx.xxx
      match = DptPattern.Match(datapointType);
      if (match.Success)
      {
        // The "t" and "s" groups play the same roles as "main" and "sub" above.
        var mainPart = Convert.ToUInt16(match.Groups["t"].Value);

        if (match.Groups["s"].Success)
        {
          var subPart = Convert.ToUInt16(match.Groups["s"].Value);
          return string.Format("DPST-{0}-{1}", mainPart, subPart);
        }
        else
        {
          return string.Format("DPT-{0}", mainPart);
        }
      }

      // If PDE 1.0 format (x.nn, etc.), translate.
      if (DptPatternAsFloat.Match(datapointType).Success)
      {
        // Then check for DPST-x.x or DPST-xx.xxx
        match = DptTextPattern.Match(datapointType);
        if (match.Success)
        {
          var mainPart = Convert.ToUInt16(match.Groups["t"].Value);

          // A subtype written as "xxx" counts as no subtype, so groups "5" and "xxx" give "DPT-5".
          if (match.Groups["s"].Success && match.Groups["s"].Value != "xxx")
          {
            var subPart = Convert.ToUInt16(match.Groups["s"].Value);
            return string.Format("DPST-{0}-{1}", mainPart, subPart);
          }
          else
          {
            return string.Format("DPT-{0}", mainPart);
          }
        }
      }

      // Check for number[.x]
      if (DptPatternAsNumber.Match(datapointType).Success)
      {
        // The whole string is converted, so an input of "9" that passes the check becomes "DPT-9".
        return string.Format("DPT-{0}", Convert.ToUInt16(datapointType));
      }

      // try a final possibility: search for the datapoint type name in our table
      return ParseDatapointType(datapointType, context.DatapointTypeIdConverter);
    }
  }
  #endregion
}
