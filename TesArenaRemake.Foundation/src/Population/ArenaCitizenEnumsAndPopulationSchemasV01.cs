/*
 * Declares citizen enums stored as bytes, plus the schema identifier strings for normalized
 * population data. Each enum's first member is zero and is its default value, so an unset
 * generation mode reads as Suppressed and an unset stage as None.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;

namespace TesArenaRemake.Foundation.Population;

public enum ArenaCitizenGenerationModeV01 : byte { Suppressed, Settlement, WildernessStaticBranch }
public enum ArenaCitizenGenderV01 : byte { Male, Female }
public enum ArenaCitizenConversationStageV01 : byte { None, AskAbout, WhereIs, Rumors, Response }
public enum ArenaCitizenViolenceOutcomeV01 : byte { None, NonlethalHit, LethalHit }
public enum ArenaCitizenTimeBandV01 : byte { SuppressedNight, DaytimeStreet, VillageContinuous, WildernessContinuous, NotApplicable }

/// <summary>
/// Each schema id is a distinct const string, so data tagged with one can be checked by exact
/// comparison.
/// </summary>
public static class ArenaPopulationSchemas
{
    public const string Population = "ARENA_NORMALIZED_POPULATION_PACKAGE_SCHEMA_V01";
    public const string Entity = "ARENA_NORMALIZED_ENTITY_INSTANCE_SCHEMA_V01";
    public const string Container = "ARENA_NORMALIZED_CONTAINER_INSTANCE_SCHEMA_V01";
    public const string FixedContent = "ARENA_NORMALIZED_FIXED_CONTENT_PACKAGE_SCHEMA_V01";
    public const string FixedItem = "ARENA_NORMALIZED_FIXED_ITEM_INSTANCE_SCHEMA_V01";
    public const string Encounter = "ARENA_NORMALIZED_ENCOUNTER_REGION_SCHEMA_V01";
}

/// <summary>
/// Unlike ArenaCitizenGenderV01, this enum has a third member, so converting between the two needs
/// a rule for Neuter.
/// </summary>
public enum ArenaCitizenDialogueGenderV01 : byte
{
    Male,
    Female,
    Neuter
}
