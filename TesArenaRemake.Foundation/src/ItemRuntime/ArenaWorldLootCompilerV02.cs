/*
 * Loot compiler that checks the source loot authority once at construction and hands container and
 * creature generation to the source equipment compiler.
 */
namespace TesArenaRemake.Foundation.ItemRuntime;
public sealed class ArenaWorldLootCompilerV02
{
    public const string CompilerId = "ARENA_LOOT_COMPILER_V02";
    private readonly ArenaSourceEquipmentLootCompilerV01 sourceCompiler;
    public ArenaWorldLootCompilerV02(ArenaItemCatalogV01 catalog)
    {
        ArenaSourceLootAuthorityV02.Validate();
        sourceCompiler = new(catalog);
    }
    /// <summary>
    /// The container's loot table id is resolved as a zone id through RequireZone before
    /// generation.
    /// </summary>
    public ArenaLootGenerationResultV01 GenerateContainer(ArenaContainerInstanceV01 container, int playerLevel, int difficultyIndex = 1)
        => sourceCompiler.Generate(container, ArenaSourceLootAuthorityV02.RequireZone(container.LootTableId), playerLevel, difficultyIndex);
    public ArenaLootGenerationResultV01 GenerateCreature(ArenaContainerInstanceV01 corpse, ArenaCreatureLootProfileV01 profile)
        => sourceCompiler.GenerateCreature(corpse, profile);
}
