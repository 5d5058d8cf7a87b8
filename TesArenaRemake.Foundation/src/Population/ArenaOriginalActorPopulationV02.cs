/*
 * Declares enums for population anchors, actor simulation states and a list of features. Members
 * number from zero in the order written.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;

namespace TesArenaRemake.Foundation.Population;

public enum ArenaPopulationAnchorKindV02
{
    Monster,
    SpecialBoss,
    HumanoidActor,
    CitizenNpc,
    ServiceNpc,
    GuardNpc,
    Corpse,
    Container,
    FixedItem,
    ScriptOrAmbient,
    DecorativeFixture,
    UnresolvedBlocking
}

/// <summary>
/// Frozen is zero, so a default actor state reads as Frozen.
/// </summary>
public enum ArenaActorSimulationState
{
    Frozen,
    Idle,
    Pursuit,
    Attack,
    Pain,
    Death,
    Corpse
}

public enum ArenaOriginalAbsentNpcFeatureV01
{
    CitizenSchedule,
    CitizenPersistentLifecycleRecord,
    ServiceNpcAttackability,
    Surrender,
    Arrest,
    SubmitResistCancel,
    Fine,
    Jail,
    Confiscation,
    CrimeReputation,
    PersistentWantedState,
    OffenseSeverityStacking
}
