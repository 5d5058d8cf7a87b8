/*
 * Declares automap, environment and transition vocabulary: three plain enums and two classes of
 * const strings. Enum members take values from zero in declaration order, so reordering them
 * changes the stored numbers.
 */
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.Foundation;

public enum ArenaAutomapCellVisualV02
{
    Walkable,
    Wall,
    Water,
    Raised,
    DoorClosed,
    DoorOpen,
    Transition
}

/// <summary>
/// Revealed is the zero member, so a default or uninitialized status reads as Revealed; likewise
/// Walkable is the default cell visual.
/// </summary>
public enum ArenaAutomapRevealStatusV02
{
    Revealed,
    AlreadyRevealed,
    Nontraversable,
    OutsideTopology
}

public enum ArenaMapEnvironmentCategoryV01
{
    ExteriorSettlement,
    ExteriorWilderness,
    Dungeon,
    Interior,
    OtherExplicitlyProvenCategory
}

public static class ArenaTransitionReciprocityPolicyV01
{
    public const string ReciprocalMarkerRequired = "RECIPROCAL_MARKER_REQUIRED";
    public const string SourceValidOneWay = "SOURCE_VALID_ONE_WAY";
}

/// <summary>
/// These are compile-time constants, so callers must be rebuilt if a value changes.
/// </summary>
public static class ArenaTransitionActivationPolicyV01
{
    public const string ContactTriggerOnEnter = "CONTACT_TRIGGER_ON_ENTER";
    public const string ContactInteract = "CONTACT_INTERACT";
    public const string ForwardCollisionSpecialWall = "FORWARD_COLLISION_SPECIAL_WALL";
}
