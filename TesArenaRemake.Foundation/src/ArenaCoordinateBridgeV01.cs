namespace TesArenaRemake.Foundation;

public readonly record struct ArenaCoordinateBridgePointV01(int X, int Y);

/// <summary>
/// Converts between Arena units (128 per cell, +X east, +Y south from the northwest corner) and
/// the normalized cell grid; e.g. 192 units is cell 1, subcell 64, canonical coordinate 1.5.
/// </summary>
public static class ArenaCoordinateBridgeV01
{
    public const int ArenaUnitsPerCanonicalCell = 128;

    public static int ArenaUnitsToCell(int arenaUnits) => (int)Math.Floor(arenaUnits / (double)ArenaUnitsPerCanonicalCell);

    public static int ArenaUnitsToSubcellUnits(int arenaUnits) =>
        arenaUnits - ArenaUnitsToCell(arenaUnits) * ArenaUnitsPerCanonicalCell;

    /// <summary>
    /// A float, like the normalized anchors' SubcellX/SubcellY that it fills (192 units gives 0.5).
    /// </summary>
    public static float ArenaUnitsToSubcellFraction(int arenaUnits) =>
        ArenaUnitsToSubcellUnits(arenaUnits) / (float)ArenaUnitsPerCanonicalCell;

    public static double ArenaUnitsToCanonicalCellCoordinate(int arenaUnits) => arenaUnits / (double)ArenaUnitsPerCanonicalCell;

    public static int CanonicalCellCenterToArenaUnits(int cell) =>
        checked(cell * ArenaUnitsPerCanonicalCell + ArenaUnitsPerCanonicalCell / 2);

    public static ArenaCoordinateBridgePointV01 CanonicalCellCenterToArenaUnits(int x, int y) =>
        new(CanonicalCellCenterToArenaUnits(x), CanonicalCellCenterToArenaUnits(y));

    /// <summary>
    /// The subcell fractions lie in [0, 1); 0.5 is the cell centre.
    /// </summary>
    public static ArenaCoordinateBridgePointV01 CanonicalCellSubcellToArenaUnits(int x, int y, double subcellX, double subcellY)
        => new(
            checked(x * ArenaUnitsPerCanonicalCell + (int)Math.Floor(subcellX * ArenaUnitsPerCanonicalCell)),
            checked(y * ArenaUnitsPerCanonicalCell + (int)Math.Floor(subcellY * ArenaUnitsPerCanonicalCell)));

    /// <summary>
    /// A package is usable only in this bridge's frame: 128 units per cell, origin at the
    /// northwest corner, +X and +Y axes.
    /// </summary>
    public static void ValidatePackageCoordinateContract(double arenaUnitsPerCell, string origin, string xAxis, string yAxis)
    {
        if (arenaUnitsPerCell != ArenaUnitsPerCanonicalCell ||
            origin is null || !origin.StartsWith("northwest", StringComparison.Ordinal) ||
            xAxis is null || !xAxis.StartsWith("+X", StringComparison.Ordinal) ||
            yAxis is null || !yAxis.StartsWith("+Y", StringComparison.Ordinal))
            throw new InvalidOperationException("PACKAGE_COORDINATE_CONTRACT_MISMATCH");
    }
}
