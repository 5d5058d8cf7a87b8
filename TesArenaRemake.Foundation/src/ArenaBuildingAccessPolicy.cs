/*
 * Builds and evaluates building-entry rules for exterior building entries. A factory maps a
 * building family to a source type code and then to one of four policy ids, fills the time,
 * calendar and lockpick fields that policy needs, and validates the binding before returning it.
 * Evaluate validates a binding again, splits a non-negative world-minute count into minute of day
 * and day of year, and maps the policy id to an outcome and reason that it returns with the
 * binding's identity fields. Neither step keeps state, and both rely on the constants held by the
 * runtime class.
 */
using System;
using System.IO;

namespace TesArenaRemake.Foundation;

/// <summary>
/// One building's access policy plus the source fields it was derived from; Validate checks that
/// these fields agree with each other and with the runtime constants.
/// </summary>
public sealed record ArenaBuildingAccessBindingV01(
    string PolicyId,
    string BuildingInstanceId,
    string BuildingFamily,
    int SourceTypeCode,
    int SourceMenuSlot,
    int? OpeningMinuteOfDay,
    int? ClosingMinuteOfDay,
    int? CalendarClosedDayOfYear,
    int? LockLevel,
    string? RequiredKeyItemId,
    string LockpickEligibility,
    string TrespassHook,
    string Authority)
{
    /// <summary>
    /// Throws InvalidDataException on the first broken rule and returns nothing otherwise, so
    /// callers use it as a gate before trusting a binding.
    /// </summary>
    public void Validate()
    {
        // Type codes outside 1 to 7 and menu slots outside 0 to 15 are rejected here. A null
        // LockLevel passes, but a negative one does not. A RequiredKeyItemId may be null but must
        // not be blank.
        if (string.IsNullOrWhiteSpace(PolicyId) ||
            string.IsNullOrWhiteSpace(BuildingInstanceId) ||
            string.IsNullOrWhiteSpace(BuildingFamily) ||
            SourceTypeCode is < 1 or > 7 ||
            SourceMenuSlot is < 0 or > 15 ||
            LockLevel is < 0 ||
            RequiredKeyItemId is not null && string.IsNullOrWhiteSpace(RequiredKeyItemId) ||
            string.IsNullOrWhiteSpace(LockpickEligibility) ||
            string.IsNullOrWhiteSpace(TrespassHook) ||
            string.IsNullOrWhiteSpace(Authority))
        {
            throw new InvalidDataException("Building-access binding identity is invalid.");
        }

        // The two daytime policies must carry exactly 360 and 1080, and every other policy must
        // not carry that exact pair; the inequality of the two flags enforces both directions at
        // once.
        bool boundedDaytimeSource = PolicyId is
            "SOURCE_DAYTIME_0600_TO_1800" or "SOURCE_DAYTIME_0600_TO_1800_EQUIPMENT_CALENDAR";
        bool sourceTimeBoundary =
            OpeningMinuteOfDay == ArenaBuildingAccessPolicyRuntimeV01.OpeningMinuteOfDay &&
            ClosingMinuteOfDay == ArenaBuildingAccessPolicyRuntimeV01.ClosingMinuteOfDay;
        if (boundedDaytimeSource != sourceTimeBoundary)
        {
            throw new InvalidDataException("Building-access time boundary is not source exact.");
        }

        // Likewise only the equipment-calendar policy may hold the closed-day value 199, and it
        // must hold it.
        bool calendarSource = PolicyId == "SOURCE_DAYTIME_0600_TO_1800_EQUIPMENT_CALENDAR";
        bool calendarBoundary = CalendarClosedDayOfYear ==
            ArenaBuildingAccessPolicyRuntimeV01.EquipmentCalendarClosedDayOfYear;
        if (calendarSource != calendarBoundary)
        {
            throw new InvalidDataException("Building-access calendar boundary is not source exact.");
        }

        // A key id is allowed only on the key-required policy, and that policy must have a
        // non-blank one.
        if (PolicyId != "SOURCE_KEY_REQUIRED" && RequiredKeyItemId is not null)
        {
            throw new InvalidDataException("A non-key building policy acquired a key identity.");
        }
        if (PolicyId == "SOURCE_KEY_REQUIRED" && string.IsNullOrWhiteSpace(RequiredKeyItemId))
        {
            throw new InvalidDataException("A key-required building policy lacks its exact key identity.");
        }

        // Mirrors the factory's type-to-policy mapping, so a binding built by hand with a
        // mismatched type code is caught.
        string expectedPolicyId = SourceTypeCode switch
        {
            1 or 5 or 7 => "SOURCE_DAYTIME_0600_TO_1800",
            2 or 3 => "SOURCE_ORDINARY_STATIC_LOCK",
            4 => "SOURCE_ALWAYS_OPEN",
            6 => "SOURCE_DAYTIME_0600_TO_1800_EQUIPMENT_CALENDAR",
            _ => ""
        };
        bool sourceType = PolicyId is
            "SOURCE_ALWAYS_OPEN" or
            "SOURCE_DAYTIME_0600_TO_1800" or
            "SOURCE_DAYTIME_0600_TO_1800_EQUIPMENT_CALENDAR" or
            "SOURCE_ORDINARY_STATIC_LOCK";
        // These three policies are not tied to a type code, so the agreement check below skips
        // them.
        bool specialAccess = PolicyId is
            "SOURCE_KEY_REQUIRED" or
            "SOURCE_SPECIAL_RESTRICTED" or
            "SOURCE_NONENTERABLE";
        if (!sourceType && !specialAccess)
        {
            throw new InvalidDataException("Building-access policy identity is unknown.");
        }
        if (sourceType && PolicyId != expectedPolicyId)
        {
            throw new InvalidDataException("Building-access source type and policy disagree.");
        }
    }
}

/// <summary>
/// Result of Evaluate: an outcome and reason for one binding and moment, plus that binding's
/// identity, lock and key fields.
/// </summary>
public sealed record ArenaBuildingAccessDecisionV01(
    string Outcome,
    string PolicyId,
    string BuildingInstanceId,
    string BuildingFamily,
    int? LockLevel,
    string? RequiredKeyItemId,
    string Reason,
    string Authority)
{
    /// <summary>
    /// Only the open outcome counts as entry; locked, key-required, restricted, closed and
    /// non-enterable outcomes all return false.
    /// </summary>
    public bool AllowsEntry => Outcome == "OPEN_AND_ENTERABLE";
}

/// <summary>
/// Evaluates retail BLOCKS record-type policy from an already validated source binding.
/// World-minute inputs are accepted only as immutable clock values; this type has no cell lookup,
/// object lookup, key-state lookup, or mutable state.
/// </summary>
public static class ArenaBuildingAccessPolicyRuntimeV01
{
    public const int MinutesPerDay = 1440;
    /// <summary>
    /// 360 days of 1440 minutes each, used to wrap world time into a day of year from 0 to 359.
    /// </summary>
    public const int MinutesPerSourceYear = 518400;
    public const int SourceOpeningClockValue = 256;
    public const int SourceClosingClockValue = 768;
    /// <summary>
    /// 06:00 and 18:00 expressed as minutes since midnight (6 × 60 and 18 × 60).
    /// </summary>
    public const int OpeningMinuteOfDay = 360;
    public const int ClosingMinuteOfDay = 1080;
    public const int EquipmentCalendarClosedDayOfYear = 199;
    public const string OriginalAuthority =
        "ACD.UNPACKED.EXE:1000:4054_50A9;2000:638A_68F8_6910;3000:EB3C;4BA0:3353_33AD";

    public const string SourceOrdinaryLockpickEligibility =
        "SOURCE_STEAL_MODE_LOCKPICK_TYPES_2_3_DIFFICULTY_1_TO_10";
    public const string SourceTrespassDisposition =
        "SOURCE_GUARD_RESPONSE_ADMISSION_ONLY_NO_DEDICATED_TRESPASS_STATE";

    /// <summary>Builds the exact exterior/interior protection binding for one BLOCKS entry.</summary>
    public static ArenaBuildingAccessBindingV01 CreateExteriorEntryBinding(
        string buildingInstanceId,
        string buildingFamily,
        int sourceMenuSlot,
        string sourceAuthority)
    {
        if (string.IsNullOrWhiteSpace(buildingInstanceId) ||
            string.IsNullOrWhiteSpace(sourceAuthority))
        {
            throw new InvalidDataException("Exterior building-access source identity is incomplete.");
        }

        // An unlisted or null family throws, so only these nine families can get a binding.
        int typeCode = buildingFamily switch
        {
            "PALACE" or "VILPAL" or "TOWNPAL" => 1,
            "BS" => 2,
            "NOBLE" => 3,
            "TAVERN" => 4,
            "TEMPLE" => 5,
            "EQUIP" => 6,
            "MAGE" => 7,
            _ => throw new InvalidDataException(
                "Exterior building family has no original access policy: " + buildingFamily)
        };
        // Every code from the family switch is listed here, so each family lands on one of the
        // four source-type policies and never on a key, special or non-enterable one.
        string policyId = typeCode switch
        {
            1 or 5 or 7 => "SOURCE_DAYTIME_0600_TO_1800",
            2 or 3 => "SOURCE_ORDINARY_STATIC_LOCK",
            4 => "SOURCE_ALWAYS_OPEN",
            6 => "SOURCE_DAYTIME_0600_TO_1800_EQUIPMENT_CALENDAR",
            _ => throw new InvalidDataException(
                "Original building type code is outside its source domain.")
        };
        bool daytimePolicy = policyId is
            "SOURCE_DAYTIME_0600_TO_1800" or
            "SOURCE_DAYTIME_0600_TO_1800_EQUIPMENT_CALENDAR";

        // Time fields are set only for daytime policies and the closed day only for the calendar
        // policy, which is exactly what Validate demands. Lock level and key are always null, and
        // lockpick eligibility is meaningful only for the static-lock policy.
        ArenaBuildingAccessBindingV01 result = new(
            PolicyId: policyId,
            BuildingInstanceId: buildingInstanceId,
            BuildingFamily: buildingFamily,
            SourceTypeCode: typeCode,
            SourceMenuSlot: sourceMenuSlot,
            OpeningMinuteOfDay: daytimePolicy ? OpeningMinuteOfDay : null,
            ClosingMinuteOfDay: daytimePolicy ? ClosingMinuteOfDay : null,
            CalendarClosedDayOfYear: policyId == "SOURCE_DAYTIME_0600_TO_1800_EQUIPMENT_CALENDAR"
                ? EquipmentCalendarClosedDayOfYear
                : null,
            LockLevel: null,
            RequiredKeyItemId: null,
            LockpickEligibility: policyId == "SOURCE_ORDINARY_STATIC_LOCK"
                ? SourceOrdinaryLockpickEligibility
                : "NOT_APPLICABLE",
            TrespassHook: SourceTrespassDisposition,
            Authority: OriginalAuthority + "; " + sourceAuthority);
        // Validation also catches a menu slot outside 0 to 15, which this method does not check
        // itself.
        result.Validate();
        return result;
    }

    /// <summary>Evaluates only the source-type/calendar policy, with no runtime unlocking.</summary>
    public static ArenaBuildingAccessDecisionV01 Evaluate(
        ArenaBuildingAccessBindingV01 binding,
        long worldMinutes)
    {
        if (binding is null)
        {
            throw new ArgumentNullException(nameof(binding));
        }
        // Validating again here means a binding built or edited outside the factory is still
        // checked before any decision is made.
        binding.Validate();
        if (worldMinutes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(worldMinutes));
        }

        // Both values stay well inside int range once worldMinutes is non-negative, so the checked
        // casts cannot overflow.
        int minuteOfDay = checked((int)(worldMinutes % MinutesPerDay));
        // Example: worldMinutes 287160 gives day 287160 / 1440 = 199 and minute 287160 % 1440 =
        // 600. The year wraps every 518400 minutes, so 805560 gives the same day.
        int dayOfYear = checked((int)((worldMinutes % MinutesPerSourceYear) / MinutesPerDay));
        string outcome;
        string reason;
        switch (binding.PolicyId)
        {
            case "SOURCE_ALWAYS_OPEN":
                outcome = "OPEN_AND_ENTERABLE";
                reason = "SOURCE_TYPE_ALWAYS_OPEN";
                break;
            case "SOURCE_ORDINARY_STATIC_LOCK":
                outcome = "ORDINARY_LOCKED";
                reason = "SOURCE_STATIC_LOCK_REQUIRES_STEAL_MODE_LOCKPICK";
                break;
            // This guarded case must stay before the shared daytime case; on day 199 the calendar
            // policy is closed even at 10:00 (minute 600), which the window test below would
            // report as open.
            case "SOURCE_DAYTIME_0600_TO_1800_EQUIPMENT_CALENDAR"
                when dayOfYear == EquipmentCalendarClosedDayOfYear:
                outcome = "CLOSED_BY_TIME_POLICY";
                reason = "SOURCE_EQUIPMENT_CALENDAR_CLOSURE_DAY_199";
                break;
            case "SOURCE_DAYTIME_0600_TO_1800":
            case "SOURCE_DAYTIME_0600_TO_1800_EQUIPMENT_CALENDAR":
                // The window includes its start and excludes its end, so minute 360 (06:00) and
                // 1079 (17:59) are open, while 1080 (18:00) and 0 (midnight) are closed.
                bool open = minuteOfDay >= OpeningMinuteOfDay &&
                    minuteOfDay < ClosingMinuteOfDay;
                outcome = open ? "OPEN_AND_ENTERABLE" : "CLOSED_BY_TIME_POLICY";
                reason = open ? "SOURCE_DAYTIME_WINDOW_OPEN" : "SOURCE_DAYTIME_WINDOW_CLOSED";
                break;
            case "SOURCE_KEY_REQUIRED":
                outcome = "KEY_REQUIRED";
                reason = "SOURCE_EXACT_KEY_REQUIRED";
                break;
            case "SOURCE_SPECIAL_RESTRICTED":
                outcome = "SPECIAL_ACCESS_RESTRICTED";
                reason = "SOURCE_SPECIAL_ACCESS_RESTRICTION";
                break;
            case "SOURCE_NONENTERABLE":
                outcome = "NONENTERABLE_SOURCE_STRUCTURE";
                reason = "SOURCE_NONENTERABLE_STRUCTURE";
                break;
            default:
                outcome = "UNRESOLVED_FAIL_CLOSED";
                reason = "BUILDING_ACCESS_POLICY_UNRESOLVED";
                break;
        }

        // The lock level and key id are passed through unchanged; this method only reports a key
        // requirement and never checks whether the key is held.
        return new ArenaBuildingAccessDecisionV01(
            outcome,
            binding.PolicyId,
            binding.BuildingInstanceId,
            binding.BuildingFamily,
            binding.LockLevel,
            binding.RequiredKeyItemId,
            reason,
            binding.Authority);
    }
}
