/*
 * Holds one runtime action name as a const string.
 */
namespace TesArenaRemake.Foundation.Population;

public static class ArenaQuestPopulationBridgeV01
{
    public const string QuestItemAnchorRuntimeAction = "QUEST_ITEM_ANCHOR_INTERACTION_V01";
}
