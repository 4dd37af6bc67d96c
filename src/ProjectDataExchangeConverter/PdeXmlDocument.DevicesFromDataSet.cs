/*
 * Converts the rows of a "Device" table from a DataSet into device instances of a ProjectData.
 * Each device is placed in the bus topology and linked to building parts, trades, group addresses
 * and template devices. Rows are handled one at a time: the cells are read, the device is built
 * and then added to an area line, a line segment or the unassigned list. The context's id and name
 * maps for building parts and trades serve the lookups, and any part or trade created along the
 * way is added to them. Template device links are stored in a list during the row loop and
 * resolved only after it, once the id, name and address maps of all devices are complete.
 */
using Lorvinor.Ets4Addins.ProjectDataExchange.XmlData;
using Knx.Ets.Common.Types.Enumerations;
using ProjectDataExchangeConverter.Properties;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace ProjectDataExchangeConverter
{
  public partial class PdeXmlDocument
  {
    /// <summary>
    /// Reads every row of the "Device" table into the first installation of project, and returns at
    /// once when the DataSet has no such table. Building parts and trades created here are added to
    /// the installation and registered in context, so later rows find them by id or name.
    /// </summary>
    private static void TransformDevicesFromDataSet(
      TransformFromDataSetContext context, DataSet dataSet, ProjectData project )
    {
      DataTable deviceDt = dataSet.Tables[ "Device" ];
      if ( deviceDt == null )
      {
        return;
      }

      // The column indexer yields null for a missing column, so every column is optional. Each
      // value read below is null, or the parser's result for a null input, when its column is
      // absent.
      DataColumn idCol = deviceDt.Columns[ "Id" ];
      DataColumn addrCol = deviceDt.Columns[ "Address" ];
      DataColumn lineSegCol = deviceDt.Columns[ "LineSegmentNumber" ];
      DataColumn nameCol = deviceDt.Columns[ "Name" ];
      DataColumn spaceIdCol = deviceDt.Columns[ "SpaceId" ];
      DataColumn spaceNameCol = deviceDt.Columns[ "SpaceName" ];
      DataColumn spacePathCol = deviceDt.Columns[ "SpacePath" ];
      DataColumn tradeIdCol = deviceDt.Columns[ "TradeId" ];
      DataColumn tradeNameCol = deviceDt.Columns[ "TradeName" ];
      DataColumn tradePathCol = deviceDt.Columns[ "TradePath" ];
      DataColumn commentCol = deviceDt.Columns[ "Comment" ];
      DataColumn descriptionCol = deviceDt.Columns[ "Description" ];
      DataColumn compStatusCol = deviceDt.Columns[ "CompletionStatus" ];
      DataColumn serialNumberCol = deviceDt.Columns[ "SerialNumber" ];
      DataColumn manufCol = deviceDt.Columns[ "Manufacturer" ];
      DataColumn orderNumberCol = deviceDt.Columns[ "OrderNumber" ];
      DataColumn productCol = deviceDt.Columns[ "Product" ];
      DataColumn applicationCol = deviceDt.Columns[ "ApplicationProgram" ];
      DataColumn addrLoadedCol = deviceDt.Columns[ "IndividualAddressLoaded" ];
      DataColumn appLoadedCol = deviceDt.Columns[ "ApplicationProgramLoaded" ];
      DataColumn commLoadedCol = deviceDt.Columns[ "CommunicationPartLoaded" ];
      DataColumn paraLoadedCol = deviceDt.Columns[ "ParametersLoaded" ];
      DataColumn phyAddrLoadedCol = deviceDt.Columns[ "MediumConfigLoaded" ]; // MediumConfigLoaded has been called PhysicalAddressLoaded before ETS 3.
      DataColumn templDeviceIdCol = deviceDt.Columns[ "TemplateDeviceId" ];
      DataColumn templDeviceNameCol = deviceDt.Columns[ "TemplateDeviceName" ];
      DataColumn templDeviceAddrCol = deviceDt.Columns[ "TemplateDeviceAddress" ];
      DataColumn groupAddressesCol = deviceDt.Columns[ "GroupAddresses" ];

      // Get or create bus installation.
      // In the non-ETS5 case there shouldn't be more than one installation.
      // We don't know if the document is only one system and how many pieces it has.
      InstallationData inst = project.Installations.FirstOrDefault();
      // Devices always go into the first installation. A new one is made only when the project has
      // none. Its id is the project id plus "-0", e.g. "P-1" becomes "P-1-0", and it stays without
      // id when there is no project id.
      if ( inst == null )
      {
        inst = new InstallationData();
        if ( project.ProjectInformation != null && project.ProjectInformation.ProjectId != null )
        {
          inst.Id = project.ProjectInformation.ProjectId + "-0";
        }
        project.AddInstallation( inst );
      }
      // The topology is created on demand so the area, line and segment lookups below always have
      // a target.
      TopologyData topology = inst.TopologyData;
      if ( topology == null )
      {
        topology = new TopologyData();
        inst.TopologyData = topology;
      }

      // We table devices to link the rows to the objects.
      Dictionary<string, DeviceInstanceData> idToDevice = new Dictionary<string, DeviceInstanceData>();
      // idToDevice requires unique device ids, because Dictionary.Add throws on a second row with
      // the same Id. nameToDevice and addrToDevice keep the first device seen for a name or an
      // address and ignore later ones.
      Dictionary<string, DeviceInstanceData> nameToDevice = new Dictionary<string, DeviceInstanceData>();
      Dictionary<string, DeviceInstanceData> addrToDevice = new Dictionary<string, DeviceInstanceData>();
      // Device templates weren't added in proejct.
      // We need to wait for DeviceInstanceData.Id, which is only known after the end of the row loop.
      List<Tuple<DeviceInstanceData, string, string, string, ushort>> templDeviceCache =
        new List<Tuple<DeviceInstanceData, string, string, string, ushort>>();
      // Per row, the cells are read, an id is ensured and the manufacturer is derived. The device
      // is then placed in the topology, built and registered, and finally linked to a space, a
      // trade and its group addresses.
      foreach ( DataRow row in deviceDt.Rows.Cast<DataRow>() )
      {
        // ParseString is asked for null on empty cells, so a blank cell and a missing column lead
        // to the same branches below.
        string id = idCol != null ? ParseString( row[ idCol ], emptyAsNull: true ) : null;
        string address = addrCol != null ? ParseString( row[ addrCol ], emptyAsNull: true ) : null;
        // A resulting segment number of 0 puts the device on the line itself rather than on a
        // segment.
        byte lineSegment = (byte)ParseInt( lineSegCol != null ? row[ lineSegCol ] : null );
        string nameText = nameCol != null ? ParseString( row[ nameCol ], emptyAsNull: true ) : null;
        string spaceId = spaceIdCol != null ? ParseString( row[ spaceIdCol ], emptyAsNull: true ) : null;
        string spaceName = spaceNameCol != null ? ParseString( row[ spaceNameCol ], emptyAsNull: true ) : null;
        string spacePath = spacePathCol != null ? ParseString( row[ spacePathCol ], emptyAsNull: true ) : null;
        string tradeId = tradeIdCol != null ? ParseString( row[ tradeIdCol ], emptyAsNull: true ) : null;
        string tradeName = tradeNameCol != null ? ParseString( row[ tradeNameCol ], emptyAsNull: true ) : null;
        string tradePath = tradePathCol != null ? ParseString( row[ tradePathCol ], emptyAsNull: true ) : null;
        string commentText = commentCol != null ? ParseString( row[ commentCol ], emptyAsNull: true ) : null;
        string description = descriptionCol != null ? ParseString( row[ descriptionCol ], emptyAsNull: true ) : null;
        // The completion status text goes through the context's converter, with Undefined as the
        // fallback value.
        CompletionStatus compStatus = ParseEnum( compStatusCol != null ? row[ compStatusCol ] : null,
          CompletionStatus.Undefined, context.CompletionStatusTextConverter );
        string serialNumberText = serialNumberCol != null ? ParseString( row[ serialNumberCol ], emptyAsNull: true ) : null;
        string manufacturer = manufCol != null ? ParseString( row[ manufCol ], emptyAsNull: true ) : null;
        string orderNumber = orderNumberCol != null ? ParseString( row[ orderNumberCol ], emptyAsNull: true ) : null;
        string productName = productCol != null ? ParseString( row[ productCol ], emptyAsNull: true ) : null;
        string applicationName = applicationCol != null ? ParseString( row[ applicationCol ], emptyAsNull: true ) : null;
        // The loaded flags stay nullable, so an absent column gives null rather than false on the
        // device.
        bool? addrLoaded = addrLoadedCol != null ? ParseNullableBoolean( row[ addrLoadedCol ] ) : null;
        bool? appLoaded = appLoadedCol != null ? ParseNullableBoolean( row[ appLoadedCol ] ) : null;
        bool? commLoaded = commLoadedCol != null ? ParseNullableBoolean( row[ commLoadedCol ] ) : null;
        bool? paraLoaded = paraLoadedCol != null ? ParseNullableBoolean( row[ paraLoadedCol ] ) : null;
        bool? phyAddrLoaded = phyAddrLoadedCol != null ? ParseNullableBoolean( row[ phyAddrLoadedCol ] ) : null;
        string templDeviceId = templDeviceIdCol != null ? ParseString( row[ templDeviceIdCol ], emptyAsNull: true ) : null;
        string templDeviceName = templDeviceNameCol != null ? ParseString( row[ templDeviceNameCol ], emptyAsNull: true ) : null;
        string templDeviceAddress = templDeviceAddrCol != null ? ParseString( row[ templDeviceAddrCol ], emptyAsNull: true ) : null;
        string groupAddresses = groupAddressesCol != null ? ParseString( row[ groupAddressesCol ], emptyAsNull: true ) : null;

        // A row without an Id gets a local id only when it must be referenced from a room or a
        // trade, because those links carry the device id. The new id is written back into the row
        // when the Id column exists, so the row and the device agree. Rows with neither keep a
        // null Id and never enter the lookup maps.
        if ( id == null )
        {
          if ( spaceId != null || spaceName != null || spacePath != null || tradeId != null || tradeName != null || tradePath != null )
          {
            id = CreateLocalId();
            if ( idCol != null )
            {
              row.BeginEdit();
              row[ idCol ] = id;
              row.EndEdit();
            }
          }
        }

        // The manufacturer id comes from the leading digits of the cell, e.g. "131 Abc" gives 131.
        // A text without leading digits leaves 0, and a digit run above 65535 makes ushort.Parse
        // throw.
        ushort manufId = 0;
        if ( manufacturer != null )
        {
          // Get ManufacturerID from 'Manufacturer' for ETS < 5.8.
          int i = 0;
          while ( i < manufacturer.Length && char.IsDigit( manufacturer[ i ] ) )
          {
            ++i;
          }
          if ( i > 0 )
          {
            manufId = ushort.Parse( manufacturer.Substring( 0, i ) );
          }

          // For ETS 4.2 or s.th., the manufacturer wasn't translated to a number.  (Fix Bug #17036)
          if ( manufId == 0 )
          {
            // ParseManufacturer gets the whole text with the context's converter and 0 as its
            // fallback. This happens only when no number was found or the number was 0.
            manufId = (ushort)ParseManufacturer( manufacturer, 0, context.ManufacturerIdConverter );
          }
        }

        DeviceInstanceData device = null;
        // A device whose address yields no area-line part stays in the topology's unassigned list.
        // The delegate is switched to a line or a segment below when one is found.
        Action<DeviceInstanceData> addDeviceDelegate = topology.AddUnassignedDevice;
        byte? lineId = null;
        if ( !string.IsNullOrEmpty( address ) )
        {
          Tuple<byte?, byte?> addressParts = ParseIndividualAddress( address );
          if ( addressParts.Item1.HasValue )
          {
            // Handle for: topologyAddress, using area-id or area address parts.
            // Get or create area.
            byte rawAreaId = (byte)( addressParts.Item1 >> 4 );
            byte lineRawId = (byte)( addressParts.Item1 & 0x0F );
            // Areas and lines are looked up by their raw numbers and created on first use, so all
            // devices with the same area-line pair share one LineData.
            AreaData area = topology.FindArea( rawAreaId );
            if ( area == null )
            {
              area = new AreaData( rawAreaId );
              topology.AddArea( area );
            }
            // Get or create line.
            LineData line = area.FindLine( lineRawId );
            if ( line == null )
            {
              line = new LineData( lineRawId, 0, 0 );
              area.AddLine( line );
            }
            // Get or create line segment.
            if ( lineSegment != 0 )
            {
              // Segments are found or created per line under the row's LineSegmentNumber, and the
              // device goes into that segment.
              SegmentData lineSegmentData = line.FindSegment( lineSegment );
              if ( lineSegmentData == null )
              {
                lineSegmentData = new SegmentData( lineSegment, 0, 0 );
                line.AddSegment( lineSegmentData );
              }
              addDeviceDelegate = lineSegmentData.AddDevice;
            }
            else
            {
              // With segment 0 the device is added to the line directly.
              addDeviceDelegate = line.AddDevice;
            }
          }
          lineId = addressParts.Item2;
        }

        // Now we have all stuff, we create the device.
        device = new DeviceInstanceData( lineId )
        {
          Id = id,
          Name = nameText,
          Comment = commentText,
          Description = description,
          CompletionStatus = compStatus,
          SerialNumber = serialNumberText,
          ManufacturerID = manufId,
          OrderNumber = orderNumber,
          ProductName = productName,
          ApplicationName = applicationName,
          IndividualAddressLoaded = addrLoaded,
          ApplicationProgramLoaded = appLoaded,
          CommunicationPartLoaded = commLoaded,
          ParametersLoaded = paraLoaded,
          MediumConfigLoaded = phyAddrLoaded,
        };
        // The device is added to the chosen container before it is registered in the maps.
        addDeviceDelegate( device );

        // Stash anything which can be assigned after end of loop.
        if ( templDeviceId != null || templDeviceName != null || templDeviceAddress != null )
        {
          // The tuple also carries the row's manufacturer id, which is needed for the
          // ManufacturerRefId of a template created after the loop.
          templDeviceCache.Add( Tuple.Create( device, templDeviceId, templDeviceName, templDeviceAddress, manufId ) );
        }

        // We try to get the building structure from SpaceId, or SpaceName or SpacePath.
        if ( device.Id != null )
        {
          // Only devices with an Id enter the maps, because template links store the Id of the
          // device found.
          idToDevice.Add( device.Id, device );
          if ( !string.IsNullOrEmpty( device.Name ) && !nameToDevice.ContainsKey( device.Name ) )
          {
            nameToDevice.Add( device.Name, device );
          }
          if ( !string.IsNullOrEmpty( address ) && !addrToDevice.ContainsKey( address ) )
          {
            addrToDevice.Add( address, device );
          }
        }

        // Space links follow a fixed precedence: SpaceId, else SpaceName, else SpacePath. Only one
        // of them is used per row.
        if ( spaceId != null )
        {
          // A known space id only receives a reference to this device's id.
          if ( context.IdToBuildingPart.TryGetValue( spaceId, out BuildingPartData partPrj ) )
          {
            partPrj.AddDeviceInstanceRef( new DeviceInstanceRefData() { RefId = id } );
          }
          else
          {
            // An unknown space id gets a placeholder room with that very id, registered in
            // IdToBuildingPart so later rows with the same SpaceId reuse it. The room goes under
            // the installation's first building part, or under a new dummy building when there is
            // none.
            partPrj = inst.BuildingParts.FirstOrDefault();
            if ( partPrj == null )
            {
              partPrj = new BuildingPartData()
              {
                Id = CreateLocalId(),
                Type = BuildingPartType.Building,
                Name = $"Newly added parent building for unknown room with Id {spaceId}"
              };
              inst.AddSpace( partPrj );
              // The dummy building is registered by its local id only, matching the id-keyed map
              // used in this branch.
              context.IdToBuildingPart.Add( partPrj.Id, partPrj );
              _log.WarnFormat( "Dummy building \"{0}\" added", partPrj.Name );
            }
            BuildingPartData unknown = new BuildingPartData()
            {
              Id = spaceId,
              Name = "Unknown room",
              Type = BuildingPartType.Room,
            };
            partPrj.AddSpace( unknown );
            context.IdToBuildingPart.Add( unknown.Id, unknown );
            unknown.AddDeviceInstanceRef( new DeviceInstanceRefData() { RefId = id } );
            _log.WarnFormat( "Room with Id =\"{0}\" not found in Spaces sheet and will be inserted below \"{1}\"", spaceId, partPrj.Name );
          }
        }
        else if ( spaceName != null )
        {
          // An unknown room name gets a new room with a local id and that name, registered by name
          // so later rows reuse it. A dummy building created here is registered in
          // NameToBuildingPart by its generated name.
          if ( context.NameToBuildingPart.TryGetValue( spaceName, out BuildingPartData partPrj ) )
          {
            partPrj.AddDeviceInstanceRef( new DeviceInstanceRefData() { RefId = id } );
          }
          else
          {
            partPrj = inst.BuildingParts.FirstOrDefault();
            if ( partPrj == null )
            {
              partPrj = new BuildingPartData()
              {
                Id = CreateLocalId(),
                Type = BuildingPartType.Building,
                Name = $"Newly added parent building for room {spaceName}"
              };
              inst.AddSpace( partPrj );
              context.NameToBuildingPart.Add( partPrj.Name, partPrj );
              _log.WarnFormat( "Dummy building \"{0}\" added", partPrj.Name );
            }
            BuildingPartData unkPart = new BuildingPartData()
            {
              Id = CreateLocalId(),
              Name = spaceName,
              Type = BuildingPartType.Room,
            };
            partPrj.AddSpace( unkPart );
            context.NameToBuildingPart.Add( unkPart.Name, unkPart );
            unkPart.AddDeviceInstanceRef( new DeviceInstanceRefData() { RefId = id } );
            _log.WarnFormat( "Room \"{0}\" not found in Spaces sheet and will be inserted below \"{1}\"", spaceName, partPrj.Name );
          }
        }
        else if ( spacePath != null )
        {
          _log.InfoFormat( "try to get building structure from {0}", spacePath );
          // The path is split on '/', empty pieces are dropped, and each piece loses trailing
          // spaces but not leading ones. For example, "Main / Floor 1 / Kitchen" gives "Main", "
          // Floor 1" and " Kitchen". At least two pieces are needed: the first is the building,
          // the last is the room and any between are building parts. A single-piece path links
          // nothing.
          string[] partNames = spacePath.Split( new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries );
          if ( partNames.Length > 1 )
          {
            // Get or create root building.
            string partName = partNames[ 0 ].TrimEnd( ' ' );
            // Each level is matched by name among the children of the level above, so rows sharing
            // a path prefix share the same parts. A name clash in NameToBuildingPart only logs a
            // warning and keeps the earlier entry.
            BuildingPartData partPrj = inst.BuildingParts.FirstOrDefault( a => a.Name == partName );
            _log.InfoFormat( "Project: look for Building {0}", partName );
            if ( partPrj == null )
            {
              partPrj = new BuildingPartData()
              {
                Id = CreateLocalId(),
                Type = BuildingPartType.Building,
                Name = partName,
              };
              inst.AddSpace( partPrj );
              _log.InfoFormat( "Project: Building \"{0}\" added", partPrj.Name );
              if ( !context.NameToBuildingPart.ContainsKey( partPrj.Name ) )
              {
                context.NameToBuildingPart.Add( partPrj.Name, partPrj );
              }
              else
              {
                _log.WarnFormat( "Project: Building name \"{0}\" is not unique", partPrj.Name );
              }
            }

            // Create building parts.
            int index = 1;
            // After this loop index equals partNames.Length - 1, so the room below is always the
            // last piece.
            for ( ; index < partNames.Length - 1; ++index )
            {
              partName = partNames[ index ].TrimEnd( ' ' ); // get or create next part.

              BuildingPartData childPart = partPrj.BuildingParts.FirstOrDefault( a => a.Name == partName );
              _log.InfoFormat( "{0}: look for BuildingPart {1}", partPrj.Name, partName );
              if ( childPart == null )
              {
                childPart = new BuildingPartData()
                {
                  Id = CreateLocalId(),
                  Type = BuildingPartType.BuildingPart,
                  Name = partName,
                };
                partPrj.AddSpace( childPart );
                _log.InfoFormat( "{0}: BuildingPart \"{1}\" added", partPrj.Name, childPart.Name );
                if ( !context.NameToBuildingPart.ContainsKey( childPart.Name ) )
                {
                  context.NameToBuildingPart.Add( childPart.Name, childPart );
                }
                else
                {
                  _log.WarnFormat( "Project: BuildingPart name \"{0}\" is not unique", childPart.Name );
                }
              }
              partPrj = childPart;
            }

            // Create room.
            partName = partNames[ index ].TrimEnd( ' ' );
            // The room is looked up under the last part reached. The device reference is added
            // whether the room was found or created.
            BuildingPartData roomPrj = partPrj.BuildingParts.FirstOrDefault( a => a.Name == partName );
            _log.InfoFormat( "{0}: look for Room {1}", partPrj.Name, partName );
            if ( roomPrj == null )
            {
              roomPrj = new BuildingPartData()
              {
                Id = CreateLocalId(),
                Type = BuildingPartType.Room,
                Name = partName,
              };
              partPrj.AddSpace( roomPrj );
              _log.InfoFormat( "{0}: Room \"{1}\" added", partPrj.Name, roomPrj.Name );
              if ( !context.NameToBuildingPart.ContainsKey( roomPrj.Name ) )
              {
                context.NameToBuildingPart.Add( roomPrj.Name, roomPrj );
              }
              else
              {
                _log.WarnFormat( "Project: Room name \"{0}\" is not unique", roomPrj.Name );
              }
            }
            roomPrj.AddDeviceInstanceRef( new DeviceInstanceRefData() { RefId = id } );
          }
        }

        // We try to get the trade structure from tradeid or tradename or tradepath
        if ( tradeId != null )
        {
          // Trades follow the same precedence as spaces: TradeId, then TradeName, then TradePath.
          // An unknown trade id becomes a top-level trade named "Unknown trade" with that id,
          // registered so later rows with the same id reuse it.
          if ( context.IdToTrade.TryGetValue( tradeId, out TradeData trade ) )
          {
            trade.AddDeviceInstanceRef( new DeviceInstanceRefData() { RefId = id } );
          }
          else
          {
            trade = new TradeData()
            {
              Id = tradeId,
              Name = "Unknown trade",
            };
            inst.AddTrade( trade );
            context.IdToTrade.Add( trade.Id, trade );
            trade.AddDeviceInstanceRef( new DeviceInstanceRefData() { RefId = id } );
            _log.WarnFormat( "Trade with Id = \"{0}\" not found in Trade sheet and will be inserted", trade.Id );
          }
        }
        else if ( tradeName != null )
        {
          if ( context.NameToTrade.TryGetValue( tradeName, out TradeData trade ) )
          {
            trade.AddDeviceInstanceRef( new DeviceInstanceRefData() { RefId = id } );
          }
          else
          {
            // An unknown trade name becomes a new top-level trade with a local id, registered by
            // name for later rows.
            trade = new TradeData()
            {
              Id = CreateLocalId(),
              Name = tradeName,
            };
            inst.AddTrade( trade );
            context.NameToTrade.Add( trade.Name, trade );
            trade.AddDeviceInstanceRef( new DeviceInstanceRefData() { RefId = id } );
            _log.WarnFormat( "Trade \"{0}\" not found in Trade sheet and will be inserted", trade.Name );
          }
        }
        else if ( tradePath != null )
        {
          _log.InfoFormat( "try to get trade structure from {0}", tradePath );
          // Unlike the space path, one piece is enough here and every piece is a trade. For
          // example, "Electrical/Lighting" gives trade "Lighting" under "Electrical", and the
          // device is linked to the deepest one.
          string[] trades = tradePath.Split( new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries );
          if ( trades.Length >= 1 )
          {
            // Get or create root trade.
            string tradePartName = trades[ 0 ].TrimEnd( ' ' );
            TradeData tradePrj = inst.Trades.FirstOrDefault( a => a.Name == tradePartName );
            _log.InfoFormat( "Project: look for Trade {0}", tradePartName );
            if ( tradePrj == null )
            {
              tradePrj = new TradeData()
              {
                Id = CreateLocalId(),
                Name = tradePartName,
              };
              inst.AddTrade( tradePrj );
              _log.InfoFormat( "Project: Trade \"{0}\" added", tradePrj.Name );
              if ( !context.NameToTrade.ContainsKey( tradePrj.Name ) )
              {
                context.NameToTrade.Add( tradePrj.Name, tradePrj );
              }
              else
              {
                _log.WarnFormat( "Project: Trade name \"{0}\" is not unique", tradePrj.Name );
              }
            }

            // Create sub trades.
            for ( int index = 1; index < trades.Length; ++index )
            {
              tradePartName = trades[ index ].TrimEnd( ' ' );

              // Sub trades are matched by name under their parent only, so equal names under
              // different parents stay separate trades. NameToTrade keeps only the first of them.
              TradeData childTrade = tradePrj.Trades.FirstOrDefault( a => a.Name == tradePartName );
              _log.InfoFormat( "{0}: look for Trade {1}", tradePrj.Name, tradePartName );
              if ( childTrade == null )
              {
                childTrade = new TradeData()
                {
                  Id = CreateLocalId(),
                  Name = tradePartName,
                };
                tradePrj.AddTrade( childTrade );
                _log.InfoFormat( "{0}: Trade \"{1}\" added", tradePrj.Name, childTrade.Name );
                if ( !context.NameToTrade.ContainsKey( childTrade.Name ) )
                {
                  context.NameToTrade.Add( childTrade.Name, childTrade );
                }
                else
                {
                  _log.WarnFormat( "Project: Trade name \"{0}\" is not unique", childTrade.Name );
                }
              }
              tradePrj = childTrade;
            }
            tradePrj.AddDeviceInstanceRef( new DeviceInstanceRefData() { RefId = id } );
          }
        }

        // If available we evaluate the Group Addresses. A GroupObject table carries the same
        // connections with the objects' details, so it alone is read when present.
        if ( !string.IsNullOrEmpty( groupAddresses ) && dataSet.Tables[ "GroupObject" ] == null )
        {
          // Each regex match describes one group object: its number, then a list of group
          // addresses split on GroupAddressListSeparators. A number text that is no valid UInt32
          // makes Convert.ToUInt32 throw outside the try below, so that error is not wrapped.
          foreach ( Match match in DeviceGroupObjectRegex.Matches( groupAddresses ) )
          {
            uint goNumber = Convert.ToUInt32( match.Groups[ "number" ].Value );
            string[] addressList = match.Groups[ "addresses" ].Value.Split( GroupAddressListSeparators,
              StringSplitOptions.RemoveEmptyEntries );
            ComObjectInstanceData comObjectInstanceData = new ComObjectInstanceData()
            {
              Number = goNumber
            };

            // The first address of a group object gets a Send connector and each further one a
            // Receive connector. For example, a list of three addresses gives one Send and two
            // Receive connectors.
            bool first = true;
            try
            {
              foreach ( ushort addr in addressList.Select( ParseGroupAddress ) )
              {
                // Group addresses are matched by numeric value across the installation, so devices
                // sharing an address share one GroupAddressData. One found without an Id gets a
                // local id, because the connectors refer to it by Id.
                GroupAddressData groupAddr = inst.GroupAddresses.FirstOrDefault( a => a.Address == addr );
                if ( groupAddr == null )
                {
                  groupAddr = new GroupAddressData( addr )
                  {
                    Id = CreateLocalId()
                  };
                  inst.AddGroupAddress( groupAddr );
                }
                else if ( groupAddr.Id == null )
                {
                  groupAddr.Id = CreateLocalId();
                }
                if ( first )
                {
                  comObjectInstanceData.AddConnector( new Send()
                  {
                    GroupAddressRefId = groupAddr.Id
                  } );
                  first = false;
                }
                else
                {
                  comObjectInstanceData.AddConnector( new Receive()
                  {
                    GroupAddressRefId = groupAddr.Id
                  } );
                }
              }
            }
            catch ( Exception ex )
            {
              // Any failure while parsing or linking the addresses is rethrown as a plain
              // Exception. Its text holds the formatted resource message with the whole
              // GroupAddresses cell, followed by the original message. The original exception
              // object itself is not attached.
              string message = string.Format( Resources.ConvertError_GroupAddress, groupAddresses );
              throw new Exception( "Device.GroupObjects.GroupAddresses " + message + Environment.NewLine + ex.Message );
            }
            // The group object is attached to the device only after all of its addresses were
            // linked.
            device.AddComObjectInstanceRefData( comObjectInstanceData );
          }
        }
      }
      // Runs after all rows, when idToDevice, nameToDevice and addrToDevice are complete, so a
      // template may be a device from a later row. For each entry, TemplateDeviceId wins over
      // TemplateDeviceName, which wins over TemplateDeviceAddress.
      foreach ( Tuple<DeviceInstanceData, string, string, string, ushort> cacheEntry in templDeviceCache )
      {
        DeviceInstanceData device = cacheEntry.Item1;
        string idOrAddress = cacheEntry.Item2;
        string templDeviceName = cacheEntry.Item3;
        string templDeviceAddress = cacheEntry.Item4;
        ushort manufId = cacheEntry.Item5;
        // Consider possibility that TemplateDeviceId contains a variant string.
        if ( idOrAddress != null )
        {
          // The TemplateDeviceId text is tried first as a device Id and then as a device name.
          // When neither matches, the raw text is kept as the reference id.
          if ( idToDevice.TryGetValue( idOrAddress, out DeviceInstanceData templDevice )
            || nameToDevice.TryGetValue( idOrAddress, out templDevice ) )
          {
            device.TemplateDeviceRefData = new TemplateDeviceRefData() { RefId = templDevice.Id };
          }
          else
          {
            device.TemplateDeviceRefData = new TemplateDeviceRefData() { RefId = idOrAddress };
          }
        }
        else if ( templDeviceName != null )
        {
          // Get DeviceInstanceData template, create TemplateDeviceData if needed.
          if ( nameToDevice.TryGetValue( templDeviceName, out DeviceInstanceData templDevice ) )
          {
            device.TemplateDeviceRefData = new TemplateDeviceRefData() { RefId = templDevice.Id };
          }
          else
          {
            // A name that matches no device falls back to a project-level template device, matched
            // by name and created only once, so rows naming the same template share it. Its
            // ManufacturerRefId is "M-" plus the id as four hex digits, e.g. 131 gives "M-0083",
            // or null when the id is 0.
            TemplateDeviceData templ = project.TemplateDevices.FirstOrDefault( a => a.Name == templDeviceName );
            if ( templ == null )
            {
              templ = new TemplateDeviceData()
              {
                Id = CreateLocalId(),
                Name = templDeviceName,
                ManufacturerRefId = ( manufId != 0 ? $"M-{manufId:X4}" : null )
              };
              project.AddTemplateDeviceData( templ );
              _log.InfoFormat( "TemplateDevice added: Id = {0}, Name = {1}, Manufacturer = {2}", templ.Id, templ.Name,
                templ.ManufacturerRefId );
            }
            device.TemplateDeviceRefData = new TemplateDeviceRefData() { RefId = templ.Id };
          }
        }
        // Get DeviceInstanceData template for Template, which has been set by TemplateDeviceAddress.
        else if ( templDeviceAddress != null )
        {
          // An address match sets the reference. On a miss, TryGetValue leaves templ null, so the
          // error below is logged and the device keeps no template reference.
          if ( addrToDevice.TryGetValue( templDeviceAddress, out DeviceInstanceData templ ) )
          {
            device.TemplateDeviceRefData = new TemplateDeviceRefData() { RefId = templ.Id };
          }
          if ( templ == null )
          {
            _log.ErrorFormat( "TemplateDevice with Address {0} not found in Devices", templDeviceAddress );
          }
        }
        else
        {
          _log.ErrorFormat( "TemplateDevice for Device {0} {1} {2} could not be found",
            device.AddressString, device.Name, device.Description );
        }
      }
    }
  }
}
