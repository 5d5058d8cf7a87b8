/*
 * Lists every value of the absent-feature enum under a single authority identifier.
 */
using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.Population;

/// <summary>Negative authority for unpacked-ground-truth NPC/citizen/movement/interaction paths.</summary>
public static class ArenaOriginalAbsentNpcFeaturesV01
{
    public const string AuthorityId = "ACD-UNPACKED-EXACT-NEGATIVE-CONSUMER-AUDIT-V01";

    /// <summary>
    /// The list is built once from Enum.GetValues, so any member added to the enum appears here.
    /// </summary>
    public static IReadOnlyList<ArenaOriginalAbsentNpcFeatureV01> All { get; } =
        (ArenaOriginalAbsentNpcFeatureV01[])Enum.GetValues(typeof(ArenaOriginalAbsentNpcFeatureV01));
}
