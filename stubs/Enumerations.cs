// Stand-in for the enums of the KNX ETS SDK (Knx.Ets.Common.Types.Enumerations), which can't be had
// here: the members ProjectDataExchangeConverter uses, named as its EnumText_* resources spell them.
namespace Knx.Ets.Common.Types.Enumerations
{
    public enum CompletionStatus
    {
        Undefined = 0,
        Editing,
        FinishedDesign,
        FinishedCommissioning,
        Tested,
        Accepted,
        Locked,
        Unknown,
        Uninitialized,
    }

    public enum BuildingPartType
    {
        Building,
        BuildingPart,
        Floor,
        Room,
        DistributionBoard,
        Stairway,
        Corridor,
    }

    public enum Priority
    {
        Low,
        High,
        Alert,
    }

    public enum GroupAddressStyle
    {
        Undefined = 0,
        Free,
        TwoLevel,
        ThreeLevel,
    }
}
