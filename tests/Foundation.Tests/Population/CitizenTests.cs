/*
 * Walks one citizen pool through the steps that ArenaCitizenAuthorityV01 offers: time-band
 * projection, generation around the player, movement, replacement when the player moves away, and
 * violence. Request describes a 256x256 city in which a cell accepts a citizen when (x + y) mod 3
 * is not zero, and elevation rises with x. Positions are in units of 128 per cell, so 16384 is the
 * middle of the map. A single seeded RNG is shared by generation, rematerialization and violence,
 * so the order of the calls decides each outcome.
 */
using TesArenaRemake.Foundation.Population;

namespace Foundation.Tests.Population;

public class CitizenTests
{
    /// <summary>
    /// The generator calls these delegates cell by cell. For example, cell (1,2) is refused because
    /// 1 + 2 = 3 and 3 mod 3 is 0.
    /// </summary>
    private static ArenaCitizenPoolRequestV01 Request(ArenaCitizenGenerationModeV01 mode, int playerX, int playerY) => new()
    {
        MapId = "CITY", LevelIndex = 0, Mode = mode, MapWidthCells = 256, MapHeightCells = 256,
        PlayerX = playerX, PlayerY = playerY, ClimateFamily = "DESERT",
        CellAcceptsCitizen = (x, y) => (x + y) % 3 != 0, SurfaceElevation = (x, _) => x / 100f,
    };

    [Fact]
    public void ProjectGenerateMoveRematerializeAndHurtCitizens()
    {
        // Minute 1500 wraps to minute 60 of the day, which falls in the suppressed night band with
        // no citizens.
        var night = ArenaCitizenAuthorityV01.ProjectTimeBand("settlement_city", 1500);
        Assert.Equal((60, ArenaCitizenTimeBandV01.SuppressedNight, 0), (night.MinuteOfDay, night.Band, night.CitizenCount));
        // The family is matched regardless of case. Minute 720 gives Settlement mode with 15
        // citizens.
        var day = ArenaCitizenAuthorityV01.ProjectTimeBand("SETTLEMENT_CITY", 720);
        Assert.Equal((ArenaCitizenGenerationModeV01.Settlement, 15), (day.Mode, day.CitizenCount));

        var rng = new ArenaCitizenRngV01(12345);
        var pool = ArenaCitizenAuthorityV01.Generate(Request(day.Mode, 16384, 16384), rng);
        Assert.Equal(15, pool.Citizens.Count);
        Assert.Equal(rng.State, pool.RngPoststate);
        Assert.All(pool.Citizens, citizen =>
        {
            // X mod 128 is 64, so each citizen stands at the middle of its cell along X.
            Assert.Equal(64, citizen.X % 128);
            // The cell under each citizen passes the request's acceptance rule.
            Assert.True((citizen.X / 128 + citizen.Y / 128) % 3 != 0);
            // Every citizen lies within an approximate distance of 3071 units of the player.
            Assert.InRange(ArenaCitizenAuthorityV01.ApproximateDistance(citizen.X, citizen.Y, 16384, 16384), 0, 3071);
            Assert.StartsWith(citizen.Identity.Gender == ArenaCitizenGenderV01.Male ? "MLGEN01D" : "FMGEND", citizen.Identity.PresentationSource);
        });
        // No two citizens share a position.
        Assert.Equal(pool.Citizens.Count, pool.Citizens.Select(value => (value.X, value.Y)).Distinct().Count());
        // Stable ids join the map, the zero-padded level and the pool ordinal, so ordinal 14 gives
        // "CITY:L000:citizen:14".
        Assert.Equal("CITY:L000:citizen:14", pool.Citizens[14].Identity.StableId);

        var walker = pool.Citizens[0];
        // With the player at (0,0), far from the citizen, it keeps walking, and one step moves it
        // 16 units measured along the axes.
        var step = ArenaCitizenAuthorityV01.Move(walker, 0, 0, default, false, 0);
        Assert.False(step.Stopped);
        Assert.Equal(16, Math.Abs(step.X - walker.X) + Math.Abs(step.Y - walker.Y));
        // A player 100 units away stops the walker on frame 6. With the fourth control flag set at
        // that same distance, it keeps moving.
        var stop = ArenaCitizenAuthorityV01.Move(walker, walker.X + 100, walker.Y, default, false, 0);
        Assert.True(stop.Stopped);
        Assert.Equal(6, stop.Frame);
        var drawn = ArenaCitizenAuthorityV01.Move(walker, walker.X + 100, walker.Y, new ArenaCitizenControlV01(false, 0, false, true, false), false, 0);
        Assert.False(drawn.Stopped);

        // Moving the player to x = 28000 puts every citizen out of range, so all 15 ordinals are
        // replaced near the new position. Keeping the player at 16384 replaces none.
        var away = ArenaCitizenAuthorityV01.RematerializeOutOfRange(Request(day.Mode, 28000, 16384), pool.Citizens, rng);
        Assert.Equal(Enumerable.Range(0, 15), away.Replacements.Select(value => value.Identity.PoolOrdinal));
        Assert.All(away.Replacements, value =>
            Assert.True(ArenaCitizenAuthorityV01.ApproximateDistance(value.X, value.Y, 28000, 16384) < 3072));
        var stay = ArenaCitizenAuthorityV01.RematerializeOutOfRange(Request(day.Mode, 16384, 16384), pool.Citizens, rng);
        Assert.Empty(stay.Replacements);

        // A nonlethal hit makes the citizen flee. A lethal hit creates a corpse worth 1 to 4 gold
        // and changes the walker object itself to Corpse with frame 0xFF.
        var fled = ArenaCitizenAuthorityV01.ApplyViolence(walker, ArenaCitizenViolenceOutcomeV01.NonlethalHit, rng);
        Assert.Equal(ArenaCitizenDispositionV01.Fleeing, fled.Disposition);
        var killed = ArenaCitizenAuthorityV01.ApplyViolence(walker, ArenaCitizenViolenceOutcomeV01.LethalHit, rng);
        Assert.True(killed.CorpseCreated);
        Assert.InRange(killed.CorpseGold, 1, 4);
        Assert.Equal((ArenaCitizenDispositionV01.Corpse, (byte)0xff), (walker.Disposition, walker.Frame));
    }
}
