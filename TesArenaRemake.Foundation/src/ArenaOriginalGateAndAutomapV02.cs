/*
 * Declares two groups of string constants, one named for building access policies and one for
 * access outcomes. Both classes hold only const fields, so each value is compiled into every
 * caller, and changing a string needs the dependent code rebuilt to take effect.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.Foundation;

public static class ArenaBuildingAccessPolicyIdV01
{
    public const string SourceAlwaysOpen = "SOURCE_ALWAYS_OPEN";
    public const string SourceDaytime0600To1800 = "SOURCE_DAYTIME_0600_TO_1800";
    /// <summary>
    /// This value begins with the whole SourceDaytime0600To1800 string, so policy ids must be
    /// compared for equality; a prefix test would treat the two policies as one.
    /// </summary>
    public const string SourceDaytimeEquipmentCalendar = "SOURCE_DAYTIME_0600_TO_1800_EQUIPMENT_CALENDAR";
    public const string SourceOrdinaryStaticLock = "SOURCE_ORDINARY_STATIC_LOCK";
    public const string SourceKeyRequired = "SOURCE_KEY_REQUIRED";
    public const string SourceSpecialRestricted = "SOURCE_SPECIAL_RESTRICTED";
    public const string SourceNonenterable = "SOURCE_NONENTERABLE";
}

/// <summary>
/// Outcome strings are plain constants with no ordering or numeric value, so code branching on them
/// must compare them by text.
/// </summary>
public static class ArenaBuildingAccessOutcomeV01
{
    public const string OpenAndEnterable = "OPEN_AND_ENTERABLE";
    public const string ClosedByTimePolicy = "CLOSED_BY_TIME_POLICY";
    public const string OrdinaryLocked = "ORDINARY_LOCKED";
    public const string KeyRequired = "KEY_REQUIRED";
    public const string SpecialAccessRestricted = "SPECIAL_ACCESS_RESTRICTED";
    public const string NonenterableSourceStructure = "NONENTERABLE_SOURCE_STRUCTURE";
    public const string UnresolvedFailClosed = "UNRESOLVED_FAIL_CLOSED";
}
