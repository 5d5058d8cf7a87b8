// Generic source-backed enterable building access policy.
namespace TesArenaRemake.Foundation;
/// <summary>
/// There are seven policy identifiers. Two share the 0600 to 1800 daytime window, and the second
/// adds an equipment calendar to its name. Because these are strings rather than an enum, values
/// compare by exact text, and the compiler rejects no unknown value.
/// </summary>
public static class ArenaBuildingAccessPolicyIdV01 { public const string SourceAlwaysOpen="SOURCE_ALWAYS_OPEN"; public const string SourceDaytime0600To1800="SOURCE_DAYTIME_0600_TO_1800"; public const string SourceDaytimeEquipmentCalendar="SOURCE_DAYTIME_0600_TO_1800_EQUIPMENT_CALENDAR"; public const string SourceOrdinaryStaticLock="SOURCE_ORDINARY_STATIC_LOCK"; public const string SourceKeyRequired="SOURCE_KEY_REQUIRED"; public const string SourceSpecialRestricted="SOURCE_SPECIAL_RESTRICTED"; public const string SourceNonenterable="SOURCE_NONENTERABLE"; }
/// <summary>
/// Outcome codes are also plain strings. There is one open result, five refusal reasons, and an
/// unresolved fail-closed result.
/// </summary>
public static class ArenaBuildingAccessOutcomeV01 { public const string OpenAndEnterable="OPEN_AND_ENTERABLE"; public const string ClosedByTimePolicy="CLOSED_BY_TIME_POLICY"; public const string OrdinaryLocked="ORDINARY_LOCKED"; public const string KeyRequired="KEY_REQUIRED"; public const string SpecialAccessRestricted="SPECIAL_ACCESS_RESTRICTED"; public const string NonenterableSourceStructure="NONENTERABLE_SOURCE_STRUCTURE"; public const string UnresolvedFailClosed="UNRESOLVED_FAIL_CLOSED"; }
