// Explicit activation/reciprocity policy.
namespace TesArenaRemake.Foundation;
/// <summary>
/// A transition can fire in three ways: on entering its cell, on interacting while in contact, or
/// on colliding forward with a special wall.
/// </summary>
public static class ArenaTransitionActivationPolicyV01 { public const string ContactTriggerOnEnter="CONTACT_TRIGGER_ON_ENTER"; public const string ContactInteract="CONTACT_INTERACT"; public const string ForwardCollisionSpecialWall="FORWARD_COLLISION_SPECIAL_WALL"; }
/// <summary>
/// Reciprocity says whether a matching return marker is required or whether one-way travel is
/// valid.
/// </summary>
public static class ArenaTransitionReciprocityPolicyV01 { public const string ReciprocalMarkerRequired="RECIPROCAL_MARKER_REQUIRED"; public const string SourceValidOneWay="SOURCE_VALID_ONE_WAY"; }
