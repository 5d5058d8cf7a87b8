/*
 * Computes the citizen population for a map level from a shared generator of 16-bit draws.
 * ProjectTimeBand turns map family and world time into a generation mode and head count. Generate
 * places that many citizens around the player, and RematerializeOutOfRange replaces those that
 * have moved beyond active range. GenerateOne draws position, facing and gender in a fixed order,
 * so the same generator state and request give the same citizens. Move and ApplyViolence then
 * decide stepping, stopping and reactions to hits, using angles 0, 128, 256 and 384 on a 512-step
 * circle and 128-unit cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TesArenaRemake.Foundation.Population;

public static class ArenaCitizenAuthorityV01
{
    public const string AuthorityId = "BB-NPC-04-CITIZEN-GENERATION-MOVEMENT-V01";
    public const int SettlementCitizenCount = 15, WildernessCitizenCount = 7, CitizenPoolCapacity = 15;
    public const int CitizenPoolBaseOffset = 2739, CitizenRecordWidth = 28;
    public const ushort FixedMapFlatTargetRecordOffset = 55262, FixedMapFlatNameSeed = 0;
    /// <summary>
    /// Distances are measured with ApproximateDistance. Citizens at or beyond ActiveRangeThreshold
    /// get replaced, a player closer than InteractionDistanceExclusive can halt one, and each
    /// unobstructed Move advances one axis by MovementStep.
    /// </summary>
    public const int ActiveRangeThreshold = 3072, InteractionDistanceExclusive = 200, MovementStep = 16;
    /// <summary>
    /// The city and town street band runs from minute 360 up to, but not including, minute 1140 of
    /// each 1440-minute day.
    /// </summary>
    public const int StreetDayStartMinute = 360, StreetNightStartMinute = 1140, MinutesPerDay = 1440;
    /// <summary>
    /// Cells are 128 units wide with their center at offset 64. The collision window is tested
    /// against a coordinate's low 7 bits, so 50..78 spans the middle of a cell.
    /// </summary>
    public const int CellSize = 128, CellCenter = 64, CollisionWindowMinimum = 50, CollisionWindowMaximum = 78;
    /// <summary>
    /// Every generated citizen carries BaseFlags, plus FemaleFlag when female. Move sets IdleFlag
    /// while the citizen is halted and clears it when walking, and a nonlethal hit also clears it.
    /// </summary>
    public const ushort BaseFlags = 0x2008, FemaleFlag = 0x1000, IdleFlag = 0x0001;
    public const byte MaleAssetIndex = 52, FemaleAssetIndex = 57, CorpseFlat = 69, CorpseFrame = 0xff;

    /// <summary>
    /// Maps a pool ordinal 0..14 to offsets spaced CitizenRecordWidth apart, e.g. ordinal 3 gives
    /// 2739 + 84 = 2823. Any other ordinal throws.
    /// </summary>
    public static ushort SourceTargetRecordOffset(int poolOrdinal) => poolOrdinal is < 0 or >= CitizenPoolCapacity
        ? throw new ArgumentOutOfRangeException(nameof(poolOrdinal))
        : checked((ushort)(CitizenPoolBaseOffset + poolOrdinal * CitizenRecordWidth));

    /// <summary>
    /// Settlement yields the full pool capacity of 15, and an undefined enum value throws.
    /// </summary>
    public static int Count(ArenaCitizenGenerationModeV01 mode) => mode switch
    {
        ArenaCitizenGenerationModeV01.Suppressed => 0,
        ArenaCitizenGenerationModeV01.Settlement => SettlementCitizenCount,
        ArenaCitizenGenerationModeV01.WildernessStaticBranch => WildernessCitizenCount,
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };

    /// <summary>
    /// Matches the map family case-insensitively and reduces world time to a minute of the day. For
    /// example, 2000 minutes gives 560, which is inside the city and town street band, while 1140
    /// falls in SuppressedNight. Villages and any family starting with WILDERNESS ignore the time.
    /// A null or unrecognised family yields NotApplicable with zero citizens.
    /// </summary>
    public static ArenaCitizenTimeProjectionV01 ProjectTimeBand(string mapFamily, long worldMinutes)
    {
        if (worldMinutes < 0) throw new ArgumentOutOfRangeException(nameof(worldMinutes));
        var family = (mapFamily ?? "").ToUpperInvariant();
        // The remainder is always below 1440, so the checked cast cannot overflow.
        int minute = checked((int)(worldMinutes % MinutesPerDay));
        ArenaCitizenTimeBandV01 band;
        ArenaCitizenGenerationModeV01 mode;
        switch (family)
        {
            case "SETTLEMENT_CITY" or "SETTLEMENT_TOWN":
                bool day = minute is >= StreetDayStartMinute and < StreetNightStartMinute;
                band = day ? ArenaCitizenTimeBandV01.DaytimeStreet : ArenaCitizenTimeBandV01.SuppressedNight;
                mode = day ? ArenaCitizenGenerationModeV01.Settlement : ArenaCitizenGenerationModeV01.Suppressed;
                break;
            case "SETTLEMENT_VILLAGE":
                band = ArenaCitizenTimeBandV01.VillageContinuous;
                mode = ArenaCitizenGenerationModeV01.Settlement;
                break;
            // This case is reached only after the exact settlement names fail to match, so any
            // other family starting with WILDERNESS lands here.
            case var _ when family.StartsWith("WILDERNESS", StringComparison.Ordinal):
                band = ArenaCitizenTimeBandV01.WildernessContinuous;
                mode = ArenaCitizenGenerationModeV01.WildernessStaticBranch;
                break;
            default:
                band = ArenaCitizenTimeBandV01.NotApplicable;
                mode = ArenaCitizenGenerationModeV01.Suppressed;
                break;
        }
        return new ArenaCitizenTimeProjectionV01(worldMinutes, minute, band, mode, Count(mode));
    }

    /// <summary>
    /// Builds the whole pool for the request's mode, with ordinals counting up from 0. Each new
    /// citizen is checked against all earlier ones, so no two share a snapped position. The result
    /// records the generator state before and after and the number of draws used. The rejected
    /// total sums retry attempts across all ordinals.
    /// </summary>
    public static ArenaCitizenMaterializationV01 Generate(ArenaCitizenPoolRequestV01 request, ArenaCitizenRngV01 rng)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        if (rng is null) throw new ArgumentNullException(nameof(rng));
        // With zero or negative dimensions no position is in bounds, so every attempt would be
        // rejected until the attempt limit throws.
        if (request.MapWidthCells <= 0 || request.MapHeightCells <= 0)
            throw new ArgumentOutOfRangeException(nameof(request), "Map dimensions must be positive.");

        int count = Count(request.Mode);
        uint preState = rng.State;
        ulong preCount = rng.ConsumptionCount;
        var citizens = new List<ArenaCitizenStateV01>(count);
        var elevations = new List<float>(count);
        int rejected = 0;
        for (int ordinal = 0; ordinal < count; ordinal++)
        {
            var citizen = GenerateOne(request, rng, ordinal, citizens, requireInsideActiveRange: false,
                out float elevation, out int rejectedForOrdinal);
            citizens.Add(citizen);
            elevations.Add(elevation);
            rejected += rejectedForOrdinal;
        }
        return new ArenaCitizenMaterializationV01(citizens, elevations, preState, rng.State,
            rng.ConsumptionCount - preCount, rejected);
    }

    /// <summary>
    /// Keeps each citizen strictly inside ActiveRangeThreshold of the player and regenerates the
    /// others in their same pool slots. Only the replacements are returned. The retained clones
    /// serve only as occupied positions.
    /// </summary>
    public static ArenaCitizenRematerializationV01 RematerializeOutOfRange(
        ArenaCitizenPoolRequestV01 request,
        IReadOnlyList<ArenaCitizenStateV01> current,
        ArenaCitizenRngV01 rng)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        if (current is null) throw new ArgumentNullException(nameof(current));
        if (rng is null) throw new ArgumentNullException(nameof(rng));
        // Duplicate ordinals would give two replacements the same stable id, so they are refused
        // before any generator draw.
        if (current.Select(value => value.Identity.PoolOrdinal).Distinct().Count() != current.Count)
            throw new InvalidOperationException("CITIZEN_POOL_ORDINAL_DUPLICATE");

        uint preState = rng.State;
        ulong preCount = rng.ConsumptionCount;
        var retained = current
            .Where(value => ApproximateDistance(value.X, value.Y, request.PlayerX, request.PlayerY) < ActiveRangeThreshold)
            .Select(value => value.Clone())
            .ToList();
        var replacements = new List<ArenaCitizenStateV01>();
        var elevations = new List<float>();
        int rejected = 0;
        // Sorting by ordinal fixes the order of generator draws, so the outcome does not depend on
        // the order of current. Each replacement must avoid both the retained citizens and the
        // replacements made before it.
        foreach (var candidate in current
                     .Where(value => ApproximateDistance(value.X, value.Y, request.PlayerX, request.PlayerY) >= ActiveRangeThreshold)
                     .OrderBy(value => value.Identity.PoolOrdinal))
        {
            var replacement = GenerateOne(request, rng, candidate.Identity.PoolOrdinal,
                retained.Concat(replacements).ToList(), requireInsideActiveRange: true,
                out float elevation, out int rejectedForOrdinal);
            replacements.Add(replacement);
            elevations.Add(elevation);
            rejected += rejectedForOrdinal;
        }
        return new ArenaCitizenRematerializationV01(replacements, elevations, preState, rng.State,
            rng.ConsumptionCount - preCount, rejected);
    }

    /// <summary>
    /// Retries random positions around the player until one is inside the map, on a cell the
    /// request accepts, unoccupied and, when required, within active range. Only then are facing
    /// and gender drawn.
    /// </summary>
    private static ArenaCitizenStateV01 GenerateOne(ArenaCitizenPoolRequestV01 request,
        ArenaCitizenRngV01 rng, int ordinal, IReadOnlyList<ArenaCitizenStateV01> occupied,
        bool requireInsideActiveRange, out float elevation, out int rejected)
    {
        if (ordinal is < 0 or >= CitizenPoolCapacity) throw new ArgumentOutOfRangeException(nameof(ordinal));
        int attempts = 0;
        rejected = 0;
        int x, y;
        while (true)
        {
            // Every attempt consumes three draws whether or not it is accepted, so this limit
            // bounds both time and generator consumption.
            if (++attempts > 4096) throw new InvalidOperationException("CITIZEN_SOURCE_PLACEMENT_EXHAUSTED");
            short direction = (short)(rng.NextUInt16() & 0x1ff);
            int distanceX = (rng.NextUInt16() & 0x03ff) + 0x0800; // 2048..3071
            int distanceY = (rng.NextUInt16() & 0x03ff) + 0x0800; // Second high-word RNG draw.
            // The 9-bit direction indexes the 512-step circle. X uses it shifted by 128, a quarter
            // turn, and Y uses it unshifted. SignedHighWord scales the distance by the signed
            // component and keeps the high word, e.g. 2048 × 32767 >> 16 = 1023.
            x = request.PlayerX + SignedHighWord(distanceX, SourceDirectionComponent((direction + 0x80) & 0x1ff));
            y = request.PlayerY + SignedHighWord(distanceY, SourceDirectionComponent(direction));
            // Bounds are checked before snapping. Snapping moves a point to the center of its own
            // cell, so the cell indices below stay inside the map.
            if (x < 0 || y < 0 || x >= request.MapWidthCells * CellSize || y >= request.MapHeightCells * CellSize)
            {
                rejected++;
                continue;
            }
            x = CenterOnCell(x);
            y = CenterOnCell(y);
            int cellX = x / CellSize;
            int cellY = y / CellSize;
            // Occupancy compares exact snapped coordinates, so it allows at most one citizen per
            // cell among those passed in occupied.
            if (!request.CellAcceptsCitizen(cellX, cellY)
                || occupied.Any(value => value.X == x && value.Y == y)
                || requireInsideActiveRange && ApproximateDistance(x, y, request.PlayerX, request.PlayerY) >= ActiveRangeThreshold)
            {
                rejected++;
                continue;
            }
            // elevation is assigned only on success; when attempts run out, the method throws
            // instead.
            elevation = request.SurfaceElevation(cellX, cellY);
            break;
        }

        // The facing draw also supplies the 15-bit seed stored in the identity. Only bits 7 and 8
        // become the angle, e.g. a draw of 0x01A5 gives 0x0180 = 384.
        ushort facingAndSeedDraw = rng.NextUInt16();
        var angle = (ushort)(facingAndSeedDraw & 0x0180); // Generation yields only N/E/S/W.
        // Gender comes from the low bit of the next draw, so every citizen consumes exactly two
        // draws after its placement is accepted.
        bool female = (rng.NextUInt16() & 1) != 0;
        var gender = female ? ArenaCitizenGenderV01.Female : ArenaCitizenGenderV01.Male;
        var flags = (ushort)(BaseFlags | (female ? FemaleFlag : 0));
        var asset = female ? FemaleAssetIndex : MaleAssetIndex;
        // The stable id depends only on map, level and ordinal, e.g. level 1 and ordinal 3 give
        // the suffix :L001:citizen:03. A replacement in the same slot therefore keeps the id of
        // the citizen it replaces.
        var stableId = $"{request.MapId}:L{request.LevelIndex:D3}:citizen:{ordinal:D2}";
        string source = ResolvePresentationSource(gender, request.ClimateFamily, request.WeatherDisplayCode);
        return new ArenaCitizenStateV01
        {
            Identity = new ArenaCitizenIdentityV01(stableId, gender, asset, source, flags,
                (ushort)(facingAndSeedDraw & 0x7fff), angle, ordinal),
            X = x, Y = y, Angle = angle, Frame = 0, Flags = flags
        };
    }

    /// <summary>
    /// Male files vary only with climate: W for MOUNT or MOUNTAIN, D for DESERT and T otherwise, as
    /// in MLGEN01D.CFA. Female files ignore climate when the weather code's low 7 bits equal 2, so
    /// 130 also selects FMGENW01.CFA. Otherwise DESERT gives FMGEND01.CFA and anything else gives
    /// FMGEN01.CFA. A null climate counts as TEMPERATE, and codes outside 0..255 throw.
    /// </summary>
    public static string ResolvePresentationSource(ArenaCitizenGenderV01 gender, string climateFamily, int weatherDisplayCode)
    {
        if (weatherDisplayCode is < 0 or > byte.MaxValue) throw new ArgumentOutOfRangeException(nameof(weatherDisplayCode));
        string climate = (climateFamily ?? "TEMPERATE").ToUpperInvariant();
        if (gender == ArenaCitizenGenderV01.Male)
        {
            string folder = climate switch { "MOUNT" or "MOUNTAIN" => "W", "DESERT" => "D", _ => "T" };
            return "MLGEN01" + folder + ".CFA";
        }
        string prefix = (weatherDisplayCode & 0x7f) == 2 ? "FMGENW"
            : climate == "DESERT" ? "FMGEND" : "FMGEN";
        return prefix + "01.CFA";
    }

    /// <summary>
    /// Returns a decision and leaves the citizen unchanged. The citizen halts when the player is
    /// within 200 units, visible and has no weapon drawn, unless the player is pressing the primary
    /// action while moving with the interaction cursor inactive. An invisible player never halts
    /// it.
    /// </summary>
    public static ArenaCitizenMovementDecisionV01 Move(ArenaCitizenStateV01 citizen,
        int playerX, int playerY, ArenaCitizenControlV01 control,
        bool collisionDetected, ushort collisionTurnRandom)
    {
        if (citizen is null) throw new ArgumentNullException(nameof(citizen));
        ValidateCardinal(citizen.Angle);
        if (!(ApproximateDistance(citizen.X, citizen.Y, playerX, playerY) >= InteractionDistanceExclusive
              || (!control.InteractionCursorActive && control.PlayerTargetMoveSpeed != 0 && control.PrimaryActionPressed)
              || control.PlayerWeaponDrawn) && !control.PlayerInvisible)
        {
            // A halted citizen shows a frame of at least 6. When it walks again, frames 6 and
            // above reset to 0, which keeps the walking cycle in the 0..5 range that
            // AdvanceWalkingFrame uses.
            byte idle = citizen.Frame < 6 ? (byte)6 : citizen.Frame;
            return new ArenaCitizenMovementDecisionV01(citizen.X, citizen.Y, citizen.Angle, idle,
                (ushort)(citizen.Flags | IdleFlag), Stopped: true, CollisionAdjusted: false);
        }

        int x = citizen.X, y = citizen.Y;
        ushort angle = citizen.Angle;
        byte frame = citizen.Frame < 6 ? citizen.Frame : (byte)0;
        var flags = (ushort)(citizen.Flags & ~IdleFlag);
        int centeredAxis;
        // Angles 0 and 256 have bit 7 clear and step along Y, so X is snapped to the cell center
        // and Y is the tested coordinate. Angles 128 and 384 step along X, so Y is snapped and X
        // is tested. The snapped position is returned in either case.
        bool movingEast = (angle & CellSize) == 0;
        if (movingEast)
        {
            x = CenterOnCell(x);
            centeredAxis = y;
        }
        else
        {
            y = CenterOnCell(y);
            centeredAxis = x;
        }
        // A collision turns the citizen only while the tested coordinate lies in the middle of its
        // cell. The turn is a quarter circle whose sign comes from the high bit of
        // collisionTurnRandom, e.g. 0 − 128 masked to 9 bits gives 384, and the citizen does not
        // step on that update.
        var coordinateLowBits = centeredAxis & 0x7f;
        if (coordinateLowBits >= CollisionWindowMinimum
            && coordinateLowBits <= CollisionWindowMaximum
            && collisionDetected)
        {
            int correction = (collisionTurnRandom & 0x8000) != 0 ? -128 : 128;
            angle = (ushort)((angle + correction) & 0x1ff);
            return new ArenaCitizenMovementDecisionV01(x, y, angle, frame, flags, false, true);
        }

        // These steps use the same convention as CardinalHeadingToward: 0 is +Y, 128 is +X, 256 is
        // −Y and 384 is −X.
        switch (angle)
        {
            case 0: y += MovementStep; break;
            case 128: x += MovementStep; break;
            case 256: y -= MovementStep; break;
            case 384: x -= MovementStep; break;
        }
        return new ArenaCitizenMovementDecisionV01(x, y, angle, frame, flags, false, false);
    }

    /// <summary>
    /// Mutates the citizen. A corpse or a None outcome changes nothing and reports the current
    /// disposition's name. A nonlethal hit makes the citizen flee with no gold. Any other outcome
    /// kills it, sets CorpseFrame, clears flag bit 0x0020 and draws 1..4 gold in one generator
    /// call, e.g. a draw of 7 gives 7 % 4 + 1 = 4.
    /// </summary>
    public static ArenaCitizenViolenceResultV01 ApplyViolence(ArenaCitizenStateV01 citizen,
        ArenaCitizenViolenceOutcomeV01 outcome, ArenaCitizenRngV01 rng)
    {
        if (citizen is null) throw new ArgumentNullException(nameof(citizen));
        if (rng is null) throw new ArgumentNullException(nameof(rng));
        if (citizen.Disposition == ArenaCitizenDispositionV01.Corpse || outcome == ArenaCitizenViolenceOutcomeV01.None)
        {
            return new ArenaCitizenViolenceResultV01(outcome, citizen.Disposition, false, citizen.CorpseGold, citizen.Disposition.ToString().ToUpperInvariant());
        }
        if (outcome == ArenaCitizenViolenceOutcomeV01.NonlethalHit)
        {
            citizen.Disposition = ArenaCitizenDispositionV01.Fleeing;
            citizen.Flags = (ushort)(citizen.Flags & ~IdleFlag);
            return new ArenaCitizenViolenceResultV01(outcome, citizen.Disposition, false, 0, "BLOOD_AND_FLIGHT");
        }
        citizen.Disposition = ArenaCitizenDispositionV01.Corpse;
        citizen.Frame = CorpseFrame;
        citizen.Flags = (ushort)(citizen.Flags & ~0x0020);
        citizen.CorpseGold = rng.NextUInt16() % 4 + 1;
        return new ArenaCitizenViolenceResultV01(outcome, citizen.Disposition, true, citizen.CorpseGold, "SOURCE_CORPSE_FLAT_69_FRAME_255");
    }

    /// <summary>
    /// Adds the larger axis difference to a quarter of the smaller one, e.g. differences 300 and
    /// 400 give 400 + 75 = 475 against an exact 500. Differences are taken in long, and the checked
    /// cast throws if the sum exceeds the int range.
    /// </summary>
    public static int ApproximateDistance(int x1, int y1, int x2, int y2)
    {
        long dx = Math.Abs((long)x1 - x2), dy = Math.Abs((long)y1 - y2);
        return checked((int)(Math.Max(dx, dy) + (Math.Min(dx, dy) >> 2)));
    }

    /// <summary>
    /// Clears the low 7 bits and adds 64, e.g. 300 becomes 256 + 64 = 320. The 0xff80 mask also
    /// drops bits 16 and above, so it expects coordinates below 65536.
    /// </summary>
    public static int CenterOnCell(int coordinate) => (coordinate & 0xff80) + CellCenter;
    /// <summary>
    /// Walking frames cycle through 0..5, and frame 5 advances to 0.
    /// </summary>
    public static byte AdvanceWalkingFrame(byte frame) => (byte)((frame + 1) % 6);

    /// <summary>
    /// Picks the axis with the strictly larger difference, and ties go to the Y axis, e.g. dx 5 and
    /// dy −5 give 256. Coincident points return the caller's value.
    /// </summary>
    public static ushort CardinalHeadingToward(int actorX, int actorY, int targetX, int targetY,
        ushort unchangedWhenCoincident)
    {
        int dx = targetX - actorX, dy = targetY - actorY;
        if (dx == 0 && dy == 0) return unchangedWhenCoincident;
        if (Math.Abs((long)dx) > Math.Abs((long)dy)) return dx > 0 ? (ushort)128 : (ushort)384;
        return dy <= 0 ? (ushort)256 : (ushort)0;
    }

    /// <summary>
    /// Multiplies in long and shifts right by MovementStep, which is 16, keeping the high word. The
    /// arithmetic shift rounds negative products toward negative infinity.
    /// </summary>
    private static int SignedHighWord(int distance, short direction) => (int)(((long)distance * direction) >> MovementStep);

    /// <summary>
    /// Holds one quarter of the 512-step circle, indices 0..128, which SourceDirectionComponent
    /// mirrors to cover the full circle.
    /// </summary>
    private static readonly short[] SourceSineQuarter =
    {
        0, 402, 804, 1206, 1607, 2009, 2410, 2811,
        3211, 3611, 4011, 4410, 4808, 5205, 5602, 5998,
        6392, 6786, 7179, 7571, 7962, 8351, 8739, 9126,
        9512, 9896, 10279, 10660, 11039, 11417, 11793, 12167,
        12540, 12910, 13279, 13645, 14010, 14373, 14733, 15091,
        15447, 15800, 16151, 16500, 16846, 17190, 17531, 17869,
        18205, 18538, 18868, 19196, 19520, 19842, 20160, 20476,
        20788, 21097, 21403, 21706, 22006, 22302, 22595, 22885,
        23171, 23453, 23732, 24008, 24280, 24548, 24812, 25073,
        25330, 25583, 25833, 26078, 26320, 26557, 26791, 27020,
        27246, 27467, 27685, 27898, 28106, 28311, 28511, 28707,
        28899, 29087, 29270, 29448, 29622, 29792, 29957, 30118,
        30274, 30426, 30573, 30715, 30853, 30986, 31115, 31238,
        31357, 31472, 31581, 31686, 31786, 31882, 31972, 32058,
        32139, 32215, 32286, 32352, 32414, 32470, 32522, 32569,
        32611, 32648, 32680, 32707, 32729, 32746, 32759, 32766,
        32767
    };

    /// <summary>
    /// A listed direction returns its fixed value. Any other direction gets the sentinel −32768,
    /// which no listed value equals, and falls through to the mirrored table. The table is read
    /// directly for 0..128 and at 256 − d for 129..255, and negated at d − 256 for 256..383 and at
    /// 512 − d for 385..511. For example, 300 gives −16846. Direction 384 returns −32768 itself.
    /// </summary>
    public static short SourceDirectionComponent(int direction)
    {
        if (direction is < 0 or >= 512) throw new ArgumentOutOfRangeException(nameof(direction));
        short f = direction switch
        {
            174 => (short)27684, 201 => (short)20475,
            203 => (short)19841, 205 => (short)19195,
            219 => (short)14372, 230 => (short)10278,
            241 => (short)5997, 245 => (short)4409,
            260 => (short)-1608, 264 => (short)-3212,
            272 => (short)-6393, 278 => (short)-8740,
            291 => (short)-13646, 326 => (short)-24813,
            329 => (short)-25584, 335 => (short)-27021,
            343 => (short)-28708, 360 => (short)-31358,
            362 => (short)-31582, 422 => (short)-29269,
            423 => (short)-29086, 429 => (short)-27897,
            430 => (short)-27684, 449 => (short)-22884,
            457 => (short)-20475, 459 => (short)-19841,
            461 => (short)-19195, 475 => (short)-14372,
            480 => (short)-12539, 485 => (short)-10659,
            486 => (short)-10278, 497 => (short)-5997,
            500 => (short)-4807, 501 => (short)-4409,
            509 => (short)-1205, 510 => (short)-803,
            511 => (short)-401, _ => unchecked((short)0x8000)
        };
        if (f != unchecked((short)0x8000)) return f;
        if (direction <= 128) return SourceSineQuarter[direction];
        if (direction < 256) return SourceSineQuarter[256 - direction];
        if (direction == 384) return unchecked((short)0x8000);
        return direction < 384 ? checked((short)-SourceSineQuarter[direction - 256]) : checked((short)-SourceSineQuarter[512 - direction]);
    }
    /// <summary>
    /// Accepts only 0, 128, 256 and 384; any other angle throws before movement is evaluated.
    /// </summary>
    private static void ValidateCardinal(ushort angle)
    {
        if (angle > 384 || (angle & 0x7f) != 0) throw new ArgumentOutOfRangeException(nameof(angle));
    }
}
